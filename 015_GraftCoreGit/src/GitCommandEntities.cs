namespace Graft.Core.Git;

/// <summary>
/// Which command a replay of commits runs.
/// </summary>
public enum GitReplayKind
{
    CherryPick,
    Revert
}

//The outcome of applying commits with a cherry-pick or a revert.
public enum GitApplyStatus
{
    Done,
    Conflicts,
    NothingToDo,
    BlockedByLocalChanges,
    NotFound,
    /// <summary>
    /// A merge commit was named, which needs a parent chosen as the mainline before it can be
    /// applied.
    /// </summary>
    MainlineRequired,
    InvalidMainline,
    /// <summary>
    /// Another cherry-pick or revert is already under way, so a new one cannot start.
    /// </summary>
    InProgress,
    /// <summary>
    /// Continue or abort was asked for with no cherry-pick or revert under way.
    /// </summary>
    NotInProgress,
    Failed
}

/// <summary>
/// The outcome of creating a commit; EmptyMessage is reported before Git runs.
/// </summary>
public enum GitCommitStatus
{
    Committed,
    EmptyMessage,
    NothingToCommit,
    Failed
}

//The 'git reset' modes.
public enum GitResetMode
{
    Soft,
    Mixed,
    Keep,
    Hard
}

/// <summary>
/// The outcome of branch, remote and work tree commands. Use the specific values before falling
/// back to Failed.
/// </summary>
public enum GitOperationStatus
{
    Succeeded,

    //Git ran and failed for a reason that is not one of the more specific outcomes below. The Git output carries the
    //detail.
    Failed,

    //A work tree change would be overwritten by the operation, so nothing was done. The work tree is left untouched.
    BlockedByLocalChanges,

    //The operation stopped on textual conflicts that need resolving.
    NeedsMerge,

    //A push was rejected because the remote has work the local branch does not have; pull first.
    NeedsPull,

    //The branch has nothing set to track, so there is nothing to push to, fetch from or pull.
    NoUpstream,

    //There is no remote to act on. Also returned when the named remote does not exist.
    NoRemote,

    //The repository HEAD does not point at a branch, for example a detached HEAD.
    NoCurrentBranch,

    /// <summary>
    /// The remaining values report the name, path, branch or lock the operation was refused on.
    /// </summary>
    AlreadyExists,
    InvalidName,
    InvalidPath,
    PathExists,
    NotFound,
    BranchInUse,
    Locked,
    NoChanges,
    NotAllowed
}
