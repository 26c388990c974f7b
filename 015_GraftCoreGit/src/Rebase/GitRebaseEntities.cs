namespace Graft.Core.Git.Rebase;

//What a plan line asks Git to do with its commit, in Git's own vocabulary.
public enum GitRebaseAction
{
    Pick,
    Reword,
    Edit,
    Squash,
    Fixup,
    Drop
}

//How a rebase run ended.
public enum GitRebaseOutcome
{
    Completed,
    Stopped,
    Aborted,
    Refused,
    Failed
}

/// <summary>
/// Why a Stopped rebase stopped; None goes with outcomes other than Stopped.
/// </summary>
public enum GitRebaseStopReason
{
    None,

    //A commit could not be replayed automatically, leaving the index and the work tree holding the conflict to resolve.
    Conflict,

    //A pick was marked Edit, which Git stops on once that commit is cherry-picked.
    Edit,

    /// <summary>
    /// The rebase stopped for a reason other than a conflict or an Edit pick.
    /// </summary>
    Paused
}
