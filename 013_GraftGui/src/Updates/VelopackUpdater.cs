/*
 * Wraps the Velopack update manager behind the updater interface, with two managers. A lazily
 * built local manager with a fixed source answers questions about the installed app and the
 * pending restart. A second manager, built by the check for the chosen feed and channel and kept
 * for reuse, does the check and the download. A release has to come from CheckAsync before
 * DownloadAsync can use it, because the download needs both that manager and the release's
 * UpdateInfo handle. Failures become a result or a message, and cancellation reaches the caller.
 */
using Microsoft.Extensions.Logging;
using Velopack;
using Velopack.Sources;

namespace Graft.Gui.Updates;

/// <summary>
/// Checks a Velopack feed, downloads the release and applies it on exit.
/// </summary>
public sealed partial class VelopackUpdater : IAppUpdater
{
    private readonly ILogger<VelopackUpdater> logger;
    /// <summary>
    /// Built on the first check and rebuilt whenever the feed or channel differs from managerFor.
    /// </summary>
    private UpdateManager? manager;
    private (string Feed, string Channel) managerFor;

    /// <summary>
    /// Used for install state, the installed version and the pending restart, and for applying when
    /// no check has built a feed manager.
    /// </summary>
    private readonly Lazy<UpdateManager> local = new(() => new UpdateManager(
        new SimpleWebSource("https://updates.invalid/")));

    /// <summary>Create the updater.</summary>
    /// <param name="logger">The telemetry of the updates.</param>
    public VelopackUpdater(ILogger<VelopackUpdater> logger)
    {
        ArgumentNullException.ThrowIfNull(logger);
        this.logger = logger;
    }

    /// <inheritdoc />
    public bool IsInstalled => this.local.Value.IsInstalled;

    /// <inheritdoc />
    public string? InstalledVersion => this.local.Value.CurrentVersion?.ToString();

    /// <inheritdoc />
    public AppRelease? PendingRestart
    {
        get
        {
            VelopackAsset? pending = this.local.Value.UpdatePendingRestart;
            return pending is null ? null : Release(pending);
        }
    }

    /// <inheritdoc />
    public async Task<UpdateCheckResult> CheckAsync(string feedUrl, string channel, CancellationToken cancellationToken)
    {
        try
        {
            // The check itself gets no token; WaitAsync only stops the wait, so a cancelled check
            // may still finish in the background.
            UpdateInfo? info = await this.Manager(feedUrl, channel).CheckForUpdatesAsync()
                .WaitAsync(cancellationToken).ConfigureAwait(false);
            // A null result means the feed has nothing newer than the installed version.
            if (info is null)
            {
                this.LogChecked(null);
                return UpdateCheckResult.UpToDate;
            }

            // The UpdateInfo is kept as the handle so that DownloadAsync and ApplyAfterExit can
            // get it back.
            var release = new AppRelease(
                info.TargetFullRelease.Version.ToString(),
                info.TargetFullRelease.NotesMarkdown ?? string.Empty,
                info);
            this.LogChecked(release.Version);
            return UpdateCheckResult.Found(release);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Cancellation skips this filter and propagates. Any other exception is logged with
            // its type name as the reason and returned as a failed result.
            this.LogFailed("check", exception.GetType().Name, exception);
            return UpdateCheckResult.Failed(exception.Message);
        }
    }

    /// <inheritdoc />
    public async Task<string?> DownloadAsync(AppRelease release, Action<int> progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(release);
        // Refused unless the handle is an UpdateInfo and a check has already created the feed
        // manager.
        if (release.Handle is not UpdateInfo info || this.manager is null)
        {
            return "The release did not come from this updater.";
        }

        try
        {
            await this.manager.DownloadUpdatesAsync(info, progress, cancellationToken)
                .ConfigureAwait(false);
            this.LogDownloaded(release.Version);
            // Null means success, and a string is the error message.
            return null;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            this.LogFailed("download", exception.GetType().Name, exception);
            return exception.Message;
        }
    }

    /// <inheritdoc />
    public void ApplyAfterExit(AppRelease release)
    {
        ArgumentNullException.ThrowIfNull(release);
        // A checked release carries an UpdateInfo and a pending-restart release carries a
        // VelopackAsset. Applying uses the feed manager when there is one, or else the local one.
        VelopackAsset asset = release.Handle switch
        {
            UpdateInfo info => info.TargetFullRelease,
            VelopackAsset pending => pending,
            _ => throw new ArgumentException("The release did not come from this updater.", nameof(release)),
        };
        (this.manager ?? this.local.Value).WaitExitThenApplyUpdates(asset, silent: false, restart: true);
        this.LogApplying(release.Version);
    }

    private UpdateManager Manager(string feedUrl, string channel)
    {
        // For example, checking feed A on stable and then feed A on beta builds a new manager,
        // because the pair differs.
        if (this.manager is null || this.managerFor != (feedUrl, channel))
        {
            this.manager = new UpdateManager(
                new SimpleWebSource(feedUrl),
                new UpdateOptions { ExplicitChannel = channel });
            this.managerFor = (feedUrl, channel);
        }

        return this.manager;
    }

    private static AppRelease Release(VelopackAsset asset) =>
        new(asset.Version.ToString(), asset.NotesMarkdown ?? string.Empty, asset);

    [LoggerMessage(8700, LogLevel.Information, "Update feed checked: newer release {Version}",
        EventName = "Gui.UpdateChecked")]
    private partial void LogChecked(string? version);

    [LoggerMessage(8701, LogLevel.Information, "Release {Version} downloaded", EventName = "Gui.UpdateDownloaded")]
    private partial void LogDownloaded(string? version);

    [LoggerMessage(8702, LogLevel.Information, "Release {Version} is applied after exit",
        EventName = "Gui.UpdateApplying")]
    private partial void LogApplying(string? version);

    [LoggerMessage(8703, LogLevel.Warning, "Update {Step} failed: {Reason}", EventName = "Gui.UpdateFailed")]
    private partial void LogFailed(string step, string reason, Exception exception);
}
