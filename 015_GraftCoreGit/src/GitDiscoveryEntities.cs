namespace Graft.Core.Git;

//The operating system the Git executable is looked up on.
public enum GitHostPlatform
{
    /// <summary>
    /// The platform decides which candidate locations the locator inspects.
    /// </summary>
    Windows,
    MacOS,
    Linux
}

//Whether a usable Git installation was found.
public enum GitInstallationStatus
{
    Ready,
    NotFound,
    TooOld,
    Unusable
}

//Where a found Git installation comes from.
public enum GitInstanceOrigin
{
    Path,
    GitForWindows,
    GitHubDesktop,
    Homebrew,
    System,
    Manual
}
