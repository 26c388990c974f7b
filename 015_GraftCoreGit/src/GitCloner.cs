/*
 * Validates a clone destination, runs git clone into it and reports progress by sampling how many
 * bytes sit in the target folder. CloneAsync checks the address and the destination first, then
 * starts ReportProgressAsync on a linked token. The timer loop runs alongside the git process
 * until a finally block stops it and awaits it. A failed or cancelled clone goes through
 * RemovePartial, which uses the check's Exists flag to choose between deleting the folder and
 * emptying it. Each returned result is built by Done, which also logs the outcome and the elapsed
 * time.
 */
using System.ComponentModel;
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Graft.Core.Git;

/// <summary>
/// Clones a repository into a new or empty folder with <c>git clone</c>, reporting progress as the
/// bytes the clone has written so far. A clone that fails or is cancelled leaves no half-made
/// checkout behind.
/// </summary>
public sealed partial class GitCloner
{
    /// <summary>
    /// Each tick walks the whole target tree, so a shorter interval means more disk walks while git
    /// writes.
    /// </summary>
    private static readonly TimeSpan _progressInterval = TimeSpan.FromMilliseconds(500);

    private readonly GitProcessRunner _runner;
    private readonly ILogger<GitCloner> _logger;

    public GitCloner(GitProcessRunner runner, ILogger<GitCloner> logger)
    {
        ArgumentNullException.ThrowIfNull(runner);
        ArgumentNullException.ThrowIfNull(logger);
        _runner = runner;
        _logger = logger;
    }

    /// <summary>
    /// Checks a destination: it must be a folder that does not exist yet, under an existing parent,
    /// or an existing empty folder.
    /// </summary>
    public static CloneTargetCheck ValidateTarget(string? target)
    {
        if (string.IsNullOrWhiteSpace(target))
        {
            return new CloneTargetCheck(string.Empty, "No destination folder was given.", false);
        }

        string full;
        try
        {
            // The trailing separator is trimmed so GetDirectoryName gives the real parent:
            // "/tmp/repo/" becomes "/tmp/repo", whose parent is "/tmp".
            full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(target.Trim()));
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return new CloneTargetCheck(target, "The destination is not a valid path: " + exception.Message, false);
        }

        if (File.Exists(full))
        {
            // Exists is true here, so CloneAsync maps this check to DestinationNotEmpty.
            return new CloneTargetCheck(full, "The destination is a file: " + full, true);
        }

        if (Directory.Exists(full))
        {
            try
            {
                // Any stops at the first entry, so a large folder is not listed in full.
                return Directory.EnumerateFileSystemEntries(full).Any()
                    ? new CloneTargetCheck(full, "The destination folder is not empty: " + full, true)
                    : new CloneTargetCheck(full, null, true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return new CloneTargetCheck(full, "The destination folder cannot be read: " + exception.Message, true);
            }
        }

        var parent = Path.GetDirectoryName(full);
        // A null parent means the path is a root. A missing folder with an existing parent is
        // valid with Exists false, which later lets RemovePartial delete the whole folder.
        return parent is null || !Directory.Exists(parent)
            ? new CloneTargetCheck(full, "The folder to clone into does not exist: " + parent, false)
            : new CloneTargetCheck(full, null, false);
    }

    /// <summary>Clones <paramref name="url"/> into <paramref name="target"/>.</summary>
    public async Task<CloneResult> CloneAsync(
        string url,
        string target,
        IProgress<CloneProgress>? progress,
        CancellationToken cancellationToken)
    {
        var started = Stopwatch.GetTimestamp();
        var check = ValidateTarget(target);
        // An address that starts with '-' is refused before any process starts.
        if (string.IsNullOrWhiteSpace(url) || url.TrimStart().StartsWith('-'))
        {
            return Done(CloneStatus.InvalidUrl, check.FullPath, "Not a repository address: " + url, null, started);
        }

        if (!check.IsValid)
        {
            // Exists decides the status: an existing file or folder gives DestinationNotEmpty,
            // anything else gives InvalidTarget.
            return Done(
                check.Exists ? CloneStatus.DestinationNotEmpty : CloneStatus.InvalidTarget,
                check.FullPath,
                check.Error!,
                null,
                started);
        }

        var parent = Path.GetDirectoryName(check.FullPath)!;
        // The linked source stops the progress loop either when the caller cancels or when the
        // finally block below cancels it after git exits.
        using var stopProgress = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // This is started but not awaited, so sampling runs while git clones.
        var reporting = ReportProgressAsync(check.FullPath, progress, started, stopProgress.Token);
        GitResult result;
        try
        {
            // The timeout is infinite because a clone has no bounded length. KillOnCancellation
            // makes a cancel end git instead of letting it finish in the background.
            result = await _runner.RunAsync(
                new GitCommand
                {
                    Arguments = ["clone", "--progress", "--", url.Trim(), check.FullPath],
                    WorkingDirectory = parent,
                    Timeout = Timeout.InfiniteTimeSpan,
                    KillOnCancellation = true,
                },
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
        {
            // git never started, so nothing was written and no cleanup runs.
            return Done(CloneStatus.GitNotFound, check.FullPath, "git could not be started: " + exception.Message, null, started);
        }
        catch (OperationCanceledException)
        {
            // The partial checkout is removed before the cancellation reaches the caller; this
            // path neither logs nor builds a result.
            RemovePartial(check);
            throw;
        }
        finally
        {
            // This runs on every exit from the try, so progress is never reported after CloneAsync
            // has returned or thrown.
            await stopProgress.CancelAsync().ConfigureAwait(false);
            await reporting.ConfigureAwait(false);
        }

        if (!result.Succeeded)
        {
            RemovePartial(check);
            return Done(CloneStatus.Failed, check.FullPath, "git clone failed (exit code " + result.ExitCode + ").", result.StandardError, started);
        }

        // A zero exit from "git lfs version" in the new checkout marks LFS as available. A
        // cancellation here propagates after the clone is complete, and the checkout is kept.
        var lfs = await _runner.RunAsync(
            new GitCommand { Arguments = ["lfs", "version"], WorkingDirectory = check.FullPath, IsBackgroundRead = true },
            cancellationToken).ConfigureAwait(false);
        return Done(CloneStatus.Cloned, check.FullPath, "Cloned into " + check.FullPath, result.StandardError, started, lfs.Succeeded);
    }

    private CloneResult Done(CloneStatus status, string target, string message, string? rawOutput, long started, bool lfsAvailable = false)
    {
        var elapsed = Stopwatch.GetElapsedTime(started);
        // The logged target goes through the runner's credential redaction; the returned result
        // keeps the path unchanged.
        LogCloned(GitProcessRunner.RedactCredentials(target), status, elapsed.TotalMilliseconds);
        return new CloneResult(status, target, message, rawOutput, lfsAvailable, elapsed);
    }

    /// <summary>Removes what a failed clone wrote: the folder it made, or the contents of the empty folder it was given.</summary>
    private void RemovePartial(CloneTargetCheck check)
    {
        try
        {
            if (!Directory.Exists(check.FullPath))
            {
                return;
            }

            // Exists false means the clone created this folder, so it is deleted whole. Otherwise
            // only its contents go, and the user's empty folder stays.
            if (!check.Exists)
            {
                Directory.Delete(check.FullPath, recursive: true);
                return;
            }

            foreach (var entry in new DirectoryInfo(check.FullPath).EnumerateFileSystemInfos())
            {
                if (entry is DirectoryInfo directory)
                {
                    directory.Delete(recursive: true);
                }
                else
                {
                    entry.Delete();
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A cleanup failure is logged, not thrown, so the clone's own outcome still reaches
            // the caller.
            LogCleanupFailed(exception, check.FullPath);
        }
    }

    private static async Task ReportProgressAsync(string target, IProgress<CloneProgress>? progress, long started, CancellationToken cancellationToken)
    {
        if (progress is null)
        {
            return;
        }

        using var timer = new PeriodicTimer(_progressInterval);
        try
        {
            // The first report comes one interval after the start, not at once. The loop ends
            // through the cancellation caught below.
            while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
            {
                progress.Report(new CloneProgress(Stopwatch.GetElapsedTime(started), BytesOnDisk(target)));
            }
        }
        catch (OperationCanceledException)
        {
            // The clone ended.
        }
    }

    private static long BytesOnDisk(string folder)
    {
        try
        {
            // AttributesToSkip = 0 counts hidden and system files too, such as a hidden .git
            // folder, which the default options would skip.
            return Directory.Exists(folder)
                ? new DirectoryInfo(folder)
                    .EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 })
                    .Sum(static file => file.Length)
                : 0;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Files come and go while git writes; the next sample counts again.
            return 0;
        }
    }

    [LoggerMessage(EventId = 1955, EventName = "Git.Cloned", Level = LogLevel.Information,
        Message = "Clone into {Target}: {Status} in {ElapsedMs} ms")]
    private partial void LogCloned(string target, CloneStatus status, double elapsedMs);

    [LoggerMessage(EventId = 1956, EventName = "Git.CloneCleanupFailed", Level = LogLevel.Warning,
        Message = "The partial clone in {Target} could not be removed")]
    private partial void LogCleanupFailed(Exception exception, string target);
}
