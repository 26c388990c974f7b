namespace Graft.Core.Git;

/// <summary>
/// The outcome of reading a file's content at a revision.
/// </summary>
public enum CatFileStatus
{
    //The file was read. An empty file is still 'Found', with an empty 'Bytes'.
    Found,

    //The file is not known for the commit, or the revision does not name a commit at all. Both mean the same thing
    //here: there is nothing to show.
    Missing,

    //The revision is ambiguous in this repository.
    Ambiguous,

    /// <summary>
    /// The read did not finish within its time limit.
    /// </summary>
    TimedOut,

    //The file is bigger than the cap.
    TooLarge
}
