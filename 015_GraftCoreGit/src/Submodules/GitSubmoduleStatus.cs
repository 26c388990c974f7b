namespace Graft.Core.Git.Submodules;

/// <summary>
/// The state of one submodule relative to what the superproject records.
/// </summary>
public enum GitSubmoduleStatus
{
    //Checked out at the commit the superproject records, with nothing staged and no unmerged paths.
    Ok,

    //Registered but not checked out. Mirrors Git's own '-' status.
    NotInitialized,

    //Git's own '+' status: the member's HEAD differs from the commit the superproject records in the index.
    ModifiedCommit,

    //Git's own 'U' status: the member has merge conflicts.
    Conflict
}
