/*
 * Opens a directory as a git repository by first checking that the directory exists, then that git
 * is installed, and then running git rev-parse with that directory as the child process's working
 * directory. OpenAsync handles these gates and hands off to OpenCoreAsync, which reads the three
 * repository paths. On a failed rev-parse, OpenCoreAsync calls ClassifyFailureAsync to tell a bare
 * repository from a non-repository. The only state kept across calls is the cached Ready
 * installation, which later calls reuse instead of checking git again.
 */
using System.ComponentModel;
using Microsoft.Extensions.Logging;

namespace Graft.Core.Git;

/// <summary>Opens a directory as a git repository, without touching the process working directory.</summary>
public sealed partial class GitRepositoryOpener
{
    private readonly GitProcessRunner _runner;
    private readonly GitInstallationChecker _checker;
    private readonly ILogger<GitRepositoryOpener> _logger;

    /// <summary>A positive installation result, cached once seen.</summary>
    private GitInstallation? _readyInstallation;

    /// <summary>
    /// Throws ArgumentNullException for any null dependency, so the other members can use the
    /// fields without null checks.
    /// </summary>
    public GitRepositoryOpener(GitProcessRunner runner, GitInstallationChecker checker, ILogger<GitRepositoryOpener> logger)
    {
        ArgumentNullException.ThrowIfNull(runner);
        ArgumentNullException.ThrowIfNull(checker);
        ArgumentNullException.ThrowIfNull(logger);

        _runner = runner;
        _checker = checker;
        _logger = logger;
    }

    /// <summary>
    /// Opens <paramref name="directory"/> as a git repository. This never throws for an expected outcome: every
    /// result other than <see cref="RepositoryOpenStatus.Opened"/> is explicit, carries git's own message, and
    /// leaves the process working directory untouched — the work tree paths in the result are absolute.
    /// </summary>
    public async Task<RepositoryOpenResult> OpenAsync(string directory, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);

        // A relative path is resolved against the process's current directory here, once, and
        // every later step works only with this absolute path.
        var fullDirectory = Path.GetFullPath(directory);
        if (!Directory.Exists(fullDirectory))
        {
            LogDirectoryMissing(fullDirectory);
            return Result(RepositoryOpenStatus.DirectoryNotFound, location: null, version: null, message: "The directory does not exist: " + fullDirectory);
        }

        // Only a Ready result is stored, so a call after NotFound or TooOld runs the check again,
        // while a call after Ready skips it entirely.
        var installation = _readyInstallation ?? await _checker.CheckAsync(cancellationToken).ConfigureAwait(false);
        switch (installation.Status)
        {
            case GitInstallationStatus.Ready:
                _readyInstallation = installation;
                break;
            case GitInstallationStatus.NotFound:
                return Result(RepositoryOpenStatus.GitNotFound, location: null, version: null, message: installation.Message);
            case GitInstallationStatus.TooOld:
                return Result(RepositoryOpenStatus.GitTooOld, location: null, installation.Version, message: installation.Message);
            // Any status other than the three named ones is treated as an unclassified failure and
            // is the only installation outcome logged as a warning.
            default:
                LogFailed(fullDirectory, installation.Message);
                return Result(RepositoryOpenStatus.Failed, location: null, installation.Version, message: installation.Message);
        }

        try
        {
            // Because a Ready result is cached, git can still fail to start here; the resulting
            // Win32Exception is reported as GitNotFound rather than thrown.
            return await OpenCoreAsync(fullDirectory, installation.Version, cancellationToken).ConfigureAwait(false);
        }
        catch (Win32Exception exception)
        {
            LogFailed(fullDirectory, exception.Message);
            return Result(RepositoryOpenStatus.GitNotFound, location: null, installation.Version, message: "git cannot be started: " + exception.Message);
        }
    }

    /// <summary>
    /// Asks for the toplevel, absolute git dir and common dir in a single rev-parse, so one process
    /// start yields the whole RepositoryLocation.
    /// </summary>
    private async Task<RepositoryOpenResult> OpenCoreAsync(string directory, GitVersion? version, CancellationToken cancellationToken)
    {
        // --is-inside-work-tree / --is-bare-repository answer nothing but true or false, which is not enough to word the
        // explanation. rev-parse fails with a precise, git-worded message for each kind of non-repository instead.
        var result = await _runner.RunAsync(RevParse(directory, "--show-toplevel", "--absolute-git-dir", "--git-common-dir"), cancellationToken).ConfigureAwait(false);
        // Checked before Succeeded, so a timed-out run is reported as Failed and never misread as
        // a non-repository.
        if (result.TimedOut)
        {
            LogFailed(directory, "rev-parse timed out");
            return Result(RepositoryOpenStatus.Failed, location: null, version, message: "git rev-parse did not finish in time.");
        }

        if (!result.Succeeded)
        {
            return await ClassifyFailureAsync(directory, version, result, cancellationToken).ConfigureAwait(false);
        }

        // rev-parse prints one path per requested option, in argument order; trimming the final
        // newline keeps it from producing an empty fourth entry. For example,
        // "/r\n/r/.git\n.git\n" splits into exactly three lines.
        var lines = result.StandardOutputText.TrimEnd('\n').Split('\n');
        // Per-line \r trimming tolerates CRLF output; a wrong line count or any blank line yields
        // Failed instead of a half-filled location.
        if (lines.Length != 3 || lines.Any(static line => line.TrimEnd('\r').Length == 0))
        {
            LogFailed(directory, "unexpected rev-parse output");
            return Result(RepositoryOpenStatus.Failed, location: null, version, message: "git rev-parse returned output that was not understood.");
        }

        // The common dir may be relative to the working directory, so it is combined with the
        // directory first; for example, /r/sub with ../.git normalizes to /r/.git, and an absolute
        // answer passes through Path.Combine unchanged.
        var location = new RepositoryLocation(
            // --show-toplevel already reports an absolute path and never fails while inside a repository, even when the
            // toplevel is the volume root (C:\). Normalizing here ordinarily only makes its separators canonical.
            WorkTreeRoot: Path.GetFullPath(lines[0].TrimEnd('\r')),
            GitDirectory: Path.GetFullPath(lines[1].TrimEnd('\r')),
            CommonDirectory: Path.GetFullPath(Path.Combine(directory, lines[2].TrimEnd('\r'))));

        LogOpened(location.WorkTreeRoot, location.GitDirectory, location.CommonDirectory, result.Elapsed.TotalMilliseconds);
        return Result(RepositoryOpenStatus.Opened, location, version, location.WorkTreeRoot);
    }

    /// <summary>
    /// Runs a second rev-parse only after the first has failed; the hint text still comes from the
    /// first run's standard error.
    /// </summary>
    private async Task<RepositoryOpenResult> ClassifyFailureAsync(string directory, GitVersion? version, GitResult failed, CancellationToken cancellationToken)
    {
        var bare = await _runner.RunAsync(RevParse(directory, "--is-bare-repository"), cancellationToken).ConfigureAwait(false);
        // Only a successful run printing exactly true counts as bare; any other answer, including
        // a failure, falls through to NotARepository.
        if (bare.Succeeded && bare.StandardOutputText.Trim() == "true")
        {
            LogBare(directory);
            return Result(RepositoryOpenStatus.BareRepository, location: null, version, message: "A bare repository has no working tree: " + directory);
        }

        var hint = FirstLine(failed.StandardError);
        LogNotRepository(directory, failed.ExitCode, hint);
        // With an empty hint the message ends at the directory; otherwise git's first error line
        // is appended in parentheses.
        return Result(RepositoryOpenStatus.NotARepository, location: null, version, message: hint.Length == 0 ? "Not a git repository: " + directory : $"Not a git repository: {directory} ({hint})");
    }

    /// <summary>
    /// Trims the whole text, cuts at the first newline and drops a trailing \r. For example,
    /// "fatal: x\r\nhint" yields "fatal: x", and empty or whitespace-only input yields an empty
    /// string.
    /// </summary>
    private static string FirstLine(string text)
    {
        var trimmed = text.Trim();
        var end = trimmed.IndexOf('\n', StringComparison.Ordinal);
        return end < 0 ? trimmed : trimmed[..end].TrimEnd('\r');
    }

    /// <summary>
    /// Sets the working directory on the command itself, which is how the process working directory
    /// stays untouched.
    /// </summary>
    private static GitCommand RevParse(string directory, params string[] revParseArguments) => new()
    {
        Arguments = ["rev-parse", ..revParseArguments],
        WorkingDirectory = directory,

        // A line lost to a killed shared reader is indistinguishable from a genuine answer.
        IsBackgroundRead = true,
    };

    private static RepositoryOpenResult Result(RepositoryOpenStatus status, RepositoryLocation? location, GitVersion? version, string message)
        => new(status, location, version, message);

    /// <summary>
    /// Event ids run from 1110 to 1114; LogFailed logs at Warning and the other four log at Debug.
    /// </summary>
    [LoggerMessage(EventId = 1110, EventName = "Git.RepositoryOpened", Level = LogLevel.Debug, Message = "Opened repository {WorkTreeRoot} (git dir {GitDirectory}, common dir {CommonDirectory}) in {ElapsedMs} ms")]
    private partial void LogOpened(string workTreeRoot, string gitDirectory, string commonDirectory, double elapsedMs);

    [LoggerMessage(EventId = 1111, EventName = "Git.RepositoryNotFound", Level = LogLevel.Debug, Message = "{Directory} is not a repository (rev-parse exit code {ExitCode}): {Hint}")]
    private partial void LogNotRepository(string directory, int exitCode, string hint);

    [LoggerMessage(EventId = 1112, EventName = "Git.RepositoryBare", Level = LogLevel.Debug, Message = "{Directory} is a bare repository")]
    private partial void LogBare(string directory);

    [LoggerMessage(EventId = 1113, EventName = "Git.RepositoryOpenFailed", Level = LogLevel.Warning, Message = "Could not open {Directory}: {Reason}")]
    private partial void LogFailed(string directory, string reason);

    [LoggerMessage(EventId = 1114, EventName = "Git.RepositoryDirectoryMissing", Level = LogLevel.Debug, Message = "Directory {Directory} does not exist")]
    private partial void LogDirectoryMissing(string directory);
}
