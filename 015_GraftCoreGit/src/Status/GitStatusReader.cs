using Microsoft.Extensions.Logging;

namespace Graft.Core.Git.Status;

/// <summary>
/// Reads the normalized status of a repository (<c>git status --porcelain=v2 -z --branch</c>).
/// Parses the NUL-terminated porcelain v2 format, which is unambiguously parseable even for paths
/// with spaces, newlines, quotes, or non-ASCII characters.
/// </summary>
public sealed partial class GitStatusReader
{
  /// <summary>
  /// --untracked-files=all lists every file inside untracked directories instead of collapsing them
  /// to the directory, so each untracked path becomes its own entry.
  /// </summary>
  private static readonly string[] _arguments = ["status", "--porcelain=v2", "-z", "--branch", "--untracked-files=all"];

  private readonly GitProcessRunner _runner;
  private readonly ILogger<GitStatusReader> _logger;

  public GitStatusReader(GitProcessRunner runner, ILogger<GitStatusReader> logger)
  {
    ArgumentNullException.ThrowIfNull(runner);
    ArgumentNullException.ThrowIfNull(logger);

    _runner = runner;
    _logger = logger;
  }

  /// <summary>
  /// Parses the normalized status. Read operations run in the background
  /// (not interactive) so they cannot starve awaited user commands.
  /// </summary>
  /// <exception cref="GitCommandFailedException">
  /// git status failed or the output could not be parsed.
  /// </exception>
  public async Task<StatusSnapshot> ReadAsync(string workingDirectory, CancellationToken cancellationToken)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(workingDirectory);

    GitCommand command = new()
    {
      Arguments = _arguments,
      WorkingDirectory = workingDirectory,
      IsBackgroundRead = true,
    };

    // A run that does not succeed, including a timeout, is logged and rethrown as
    // GitCommandFailedException; only output from a successful run reaches the parser.
    GitResult result = await _runner.RunAsync(command, cancellationToken).ConfigureAwait(false);
    if (!result.Succeeded)
    {
      LogStatusFailed(workingDirectory, result.ExitCode, result.TimedOut, result.StandardError);
      throw new GitCommandFailedException(
        result.TimedOut
          ? $"git status timed out in '{workingDirectory}'."
          : $"git status failed with exit code {result.ExitCode} in '{workingDirectory}': {result.StandardError}",
        result);
    }

    StatusSnapshot snapshot;
    try
    {
      snapshot = StatusParser.Parse(result.StandardOutput.Span);
    }
    catch (FormatException ex)
    {
      // The parse error message stands in for standard error, and timed out is always false here
      // because the process itself finished.
      LogStatusFailed(workingDirectory, result.ExitCode, false, ex.Message);
      // The FormatException becomes the inner exception, so callers only need to handle
      // GitCommandFailedException.
      throw new GitCommandFailedException(
        $"git status output could not be parsed: {ex.Message}",
        ex);
    }

    // Branch is null on a detached HEAD, so the log then shows no branch name.
    LogStatusCompleted(workingDirectory, snapshot.Entries.Length, snapshot.Branch, result.Elapsed.TotalMilliseconds);
    return snapshot;
  }

  [LoggerMessage(
    EventId = 1200,
    EventName = "Git.StatusCompleted",
    Level = LogLevel.Debug,
    Message = "Status of {WorkingDirectory}: {EntryCount} entries, branch {Branch} ({ElapsedMs} ms)")]
  private partial void LogStatusCompleted(string workingDirectory, int entryCount, string? branch, double elapsedMs);

  [LoggerMessage(
    EventId = 1201,
    EventName = "Git.StatusFailed",
    Level = LogLevel.Error,
    Message = "Status of {WorkingDirectory} failed (exit code {ExitCode}, timed out {TimedOut}): {Details}")]
  private partial void LogStatusFailed(string workingDirectory, int exitCode, bool timedOut, string details);
}
