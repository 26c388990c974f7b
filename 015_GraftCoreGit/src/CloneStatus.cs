namespace Graft.Core.Git;

/// <summary>
/// The outcome of a clone into a target path.
/// </summary>
public enum CloneStatus
{
    //The repository was cloned into the target path.
    Cloned,

    //The URL is not a usable Git source.
    InvalidUrl,

    //The target path does not exist and its parent folder could not be found.
    InvalidTarget,

    //The target path is a file or a folder that is not empty; git clones only into an empty or new folder.
    DestinationNotEmpty,

    /// <summary>
    /// No Git executable was found to run the clone.
    /// </summary>
    GitNotFound,

    //Git ran and still reported an error, for example no space left on the device. The Git output carries the detail.
    Failed
}
