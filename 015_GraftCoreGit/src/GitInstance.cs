namespace Graft.Core.Git;

/// <summary>
/// One git executable discovery found or was asked to check. <see cref="Path"/> is
/// <see langword="null"/> when a checked path holds no executable.
/// </summary>
public sealed record GitInstance(string? Path, GitInstanceOrigin Origin, GitVersion? Version, GitInstallation Installation)
{
    /// <summary>True when the executable runs and is at least <see cref="GitRequirements.MinimumVersion"/>.</summary>
    public bool MeetsMinimum => Installation.IsReady;
}
