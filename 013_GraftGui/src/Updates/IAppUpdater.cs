namespace Graft.Gui.Updates;

/// <summary>Velopack-shaped update seam — the GUI talks to this, never to Velopack directly.
/// <see cref="VelopackUpdater"/> is the production implementation; tests substitute a fake.</summary>
public interface IAppUpdater
{
    /// <summary>True when the running copy is a real Velopack install (there's something to update).</summary>
    bool IsInstalled { get; }

    /// <summary>The running copy's version, or <c>null</c> when it isn't a Velopack install.</summary>
    string? InstalledVersion { get; }

    /// <summary>An already-downloaded update waiting on <see cref="ApplyAfterExit"/>/restart.</summary>
    AppRelease? PendingRestart { get; }

    /// <summary>Checks <paramref name="feedUrl"/>/<paramref name="channel"/> for a newer release
    /// than the running one. Never throws on a normal network outcome — a failure comes back as
    /// <see cref="UpdateCheckResult.Failed"/> with a <see cref="UpdateCheckResult.Error"/> message.</summary>
    Task<UpdateCheckResult> CheckAsync(string feedUrl, string channel, CancellationToken cancellationToken);

    /// <summary>Downloads <paramref name="release"/> (the full package) into the local cache.
    /// <paramref name="progress"/> gets 0–100 as it downloads. Returns the cache path of the
    /// downloaded package.</summary>
    Task<string> DownloadAsync(AppRelease release, Action<int> progress, CancellationToken cancellationToken);

    /// <summary>Stages <paramref name="release"/> (from <see cref="DownloadAsync"/>) so it applies
    /// when the app exits — the separate-process restart mechanism.</summary>
    void ApplyAfterExit(AppRelease release);
}

/// <summary>
/// Lifecycle of the update panel: NotInstalled and NoFeed are terminal, and Idle leads through
/// Checking to UpToDate, Failed or Downloading.
/// </summary>
public enum UpdateState
{
    /// <summary>Not a Velopack install (a dev build/debug run) — nothing to check against.</summary>
    NotInstalled,
    /// <summary>Installed, but the configured feed is empty/invalid.</summary>
    NoFeed,
    /// <summary>
    /// Installed with a usable feed but no check run yet.
    /// </summary>
    Idle,
    /// <summary>
    /// A check is in flight; a failure from it surfaces as Failed, not as an exception.
    /// </summary>
    Checking,
    UpToDate,
    /// <summary>
    /// Download in progress, with progress reported from 0 to 100 before moving to Ready or Failed.
    /// </summary>
    Downloading,
    /// <summary>A verified update is downloaded and waiting for an explicit restart.</summary>
    Ready,
    /// <summary>
    /// A check or download went wrong; the user can retry from here.
    /// </summary>
    Failed,
}
