namespace Graft.Core.Git;

//Where a Git executable came from, kept with every Git discovery result so support output and the status bar show the
//executable Graft selected together with its origin, without a second discovery run.
public enum GitExecutableSource
{
    /// <summary>
    /// No Git executable was found, by configuration or on PATH.
    /// </summary>
    NotFound,

    //The user named this executable explicitly, which decides between candidates.
    Configured,

    //No explicit executable, so Graft ran the executable the operating system resolved from PATH.
    Path
}

/// <summary>
/// The outcome of asking the LFS server about locks.
/// </summary>
public enum LockStatus
{
    //'git lfs locks' ran. The result may still be empty or contain rows Graft could not read, which the caller says
    //separately from "nothing matched".
    Ok,

    /// <summary>
    /// Git LFS is not available, so no lock command could run.
    /// </summary>
    LfsNotInstalled,
    //There is no remote to ask.
    NoRemote,
    ServerError,
    TimedOut
}
