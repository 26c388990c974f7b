namespace Graft.Core.Git;

/// <summary>The detected state of the Git installation Graft depends on.</summary>
public sealed record GitInstallation(
    GitInstallationStatus Status,
    GitVersion? Version,
    string Message)
{
    /// <summary>
    /// True only when Git was found and its version accepted.
    /// </summary>
    public bool IsReady => Status == GitInstallationStatus.Ready;
}
