/*
 * Runs the configured git with --version and sorts the outcome into a GitInstallation. The status
 * is NotFound when the process cannot be started, and Unusable when it fails, times out or prints
 * nothing GitVersion can parse. It is TooOld below GitRequirements.MinimumVersion and Ready
 * otherwise. Each outcome is logged once through its own source-generated LoggerMessage method
 * before returning, and only TooOld and Ready carry a version.
 */
using System.ComponentModel;
using Microsoft.Extensions.Logging;

namespace Graft.Core.Git;

/// <summary>
/// Asks the runner's git for its version and says whether Graft can work with it
/// (<see cref="GitRequirements.MinimumVersion"/>).
/// </summary>
public sealed partial class GitInstallationChecker
{
    /// <summary>
    /// Bounds a hung git; running past it sets TimedOut on the result, which the check then reports
    /// as Unusable.
    /// </summary>
    private static readonly TimeSpan _versionTimeout = TimeSpan.FromSeconds(15);

    private readonly GitProcessRunner _runner;
    private readonly ILogger<GitInstallationChecker> _logger;

    public GitInstallationChecker(GitProcessRunner runner, ILogger<GitInstallationChecker> logger)
    {
        ArgumentNullException.ThrowIfNull(runner);
        ArgumentNullException.ThrowIfNull(logger);
        _runner = runner;
        _logger = logger;
    }

    /// <summary>Runs <c>git --version</c>; never throws for a missing or broken git.</summary>
    public async Task<GitInstallation> CheckAsync(CancellationToken cancellationToken = default)
    {
        GitResult result;
        try
        {
            result = await _runner.RunAsync(
                new GitCommand { Arguments = ["--version"], Timeout = _versionTimeout, IsBackgroundRead = true },
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or PlatformNotSupportedException)
        {
            // Only these three exception types mean git could not be launched, for example a
            // missing file; any other exception type propagates to the caller.
            LogNotFound(_runner.GitExecutablePath, exception.Message);
            return new GitInstallation(
                GitInstallationStatus.NotFound,
                null,
                $"git could not be started ({_runner.GitExecutablePath}): {exception.Message}");
        }

        var output = result.StandardOutputText;
        // The version is parsed only after a successful exit, so a failed run and a zero exit with
        // unparseable output both end here.
        if (!result.Succeeded || !GitVersion.TryParse(output, out var version))
        {
            LogUnusable(_runner.GitExecutablePath, result.ExitCode, result.TimedOut);
            // A timed-out run says so; otherwise trimmed stdout and stderr are joined with no
            // separator, so empty stdout and stderr "fatal: x" give just "fatal: x".
            return new GitInstallation(
                GitInstallationStatus.Unusable,
                null,
                $"{_runner.GitExecutablePath} did not report a git version: {(result.TimedOut ? "timed out" : output.Trim() + result.StandardError.Trim())}");
        }

        // A version equal to the minimum passes.
        if (version < GitRequirements.MinimumVersion)
        {
            LogTooOld(_runner.GitExecutablePath, version.ToString(), GitRequirements.MinimumVersion.ToString());
            return new GitInstallation(
                GitInstallationStatus.TooOld,
                version,
                $"git {version} is older than {GitRequirements.MinimumVersion}, the oldest version Graft works with.");
        }

        LogReady(_runner.GitExecutablePath, version.ToString());
        return new GitInstallation(GitInstallationStatus.Ready, version, $"git {version}");
    }

    [LoggerMessage(EventId = 1120, EventName = "Git.InstallationReady", Level = LogLevel.Debug,
        Message = "git {Version} at {Path} is usable")]
    private partial void LogReady(string path, string version);

    [LoggerMessage(EventId = 1121, EventName = "Git.InstallationNotFound", Level = LogLevel.Warning,
        Message = "git at {Path} could not be started: {Reason}")]
    private partial void LogNotFound(string path, string reason);

    [LoggerMessage(EventId = 1122, EventName = "Git.InstallationTooOld", Level = LogLevel.Warning,
        Message = "git {Version} at {Path} is older than the minimum {MinimumVersion}")]
    private partial void LogTooOld(string path, string version, string minimumVersion);

    [LoggerMessage(EventId = 1123, EventName = "Git.InstallationUnusable", Level = LogLevel.Warning,
        Message = "git at {Path} gave no version (exit code {ExitCode}, timed out {TimedOut})")]
    private partial void LogUnusable(string path, int exitCode, bool timedOut);
}
