/*
 * Drives git bisect in a repository through a process runner. ReadStateAsync rebuilds the bisect
 * state from the BISECT_START file, the refs under refs/bisect, HEAD and `rev-list --bisect-vars`.
 * StartAsync, MarkAsync and ResetAsync each read that state first. When a precondition fails, they
 * refuse with a status and a localized message. Otherwise they hand one `git bisect` command to
 * RunAsync, which reads the state again after git exits. A refusal carries the state read before
 * the check, and a run carries the state read after the command.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Graft.Core.Text;

using Microsoft.Extensions.Logging;

namespace Graft.Core.Git.Bisect;

/// <summary>
/// Message is null on success from RunAsync. Details is filled only on a failed run, with git's
/// standard error.
/// </summary>
public sealed record GitBisectResult(GitOperationStatus Status, string Message, GitBisectState State, string Details = null)
{
  public bool Succeeded => Status == GitOperationStatus.Succeeded;
}

public sealed partial class GitBisectOperations
{
  private readonly GitProcessRunner _runner;
  private readonly ILogger<GitBisectOperations> _logger;

  public GitBisectOperations(GitProcessRunner runner, ILogger<GitBisectOperations> logger)
  {
    ArgumentNullException.ThrowIfNull(runner);
    ArgumentNullException.ThrowIfNull(logger);
    _runner = runner;
    _logger = logger;
  }

  public async Task<GitBisectState> ReadStateAsync(string repositoryPath, CancellationToken cancellationToken)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);
    // Uses `rev-parse --git-path` so git itself resolves where BISECT_START lives, rather than
    // assuming a fixed folder under the repository path.
    string start = await GitPathAsync(repositoryPath, "BISECT_START", cancellationToken).ConfigureAwait(false);
    // A failed path lookup or a missing file returns None at once, and no other git command runs.
    if (start == null || !File.Exists(start)) {
      return GitBisectState.None;
    }

    string initial = null;
    try {
      initial = File.ReadLines(start).FirstOrDefault()?.Trim();
    }
    catch (IOException) {
      // The start branch stays unknown when the file cannot be read.
    }

    // Each output line is the ref name and the object id, split by a NUL.
    GitResult refs = await _runner.RunAsync(new GitCommand {
      Arguments = ["for-each-ref", "--format=%(refname)%00%(objectname)", "refs/bisect"],
      WorkingDirectory = repositoryPath,
      IsBackgroundRead = true
    }, cancellationToken).ConfigureAwait(false);
    string bad = null;
    List<string> good = [], skipped = [];
    // If for-each-ref fails, the loop sees no lines, so the state is still in progress but with no
    // bad, good or skipped commits. Lines without exactly two columns, and refs other than bad,
    // good-* and skip-*, are ignored.
    foreach (string line in refs.Succeeded ? refs.StandardOutputText.Split('\n', StringSplitOptions.RemoveEmptyEntries) : []) {
      string[] columns = line.Split('\0');
      if (columns.Length != 2) {
        continue;
      }

      if (columns[0] == "refs/bisect/bad") {
        bad = columns[1];
      } else if (columns[0].StartsWith("refs/bisect/good-", StringComparison.Ordinal)) {
        good.Add(columns[1]);
      } else if (columns[0].StartsWith("refs/bisect/skip-", StringComparison.Ordinal)) {
        skipped.Add(columns[1]);
      }
    }

    GitResult head = await _runner.RunAsync(new GitCommand {
      Arguments = ["rev-parse", "--verify", "--quiet", "HEAD"],
      WorkingDirectory = repositoryPath,
      IsBackgroundRead = true
    }, cancellationToken).ConfigureAwait(false);
    // On an unborn or unreadable HEAD the current commit stays null.
    string current = head.Succeeded ? head.StandardOutputText.Trim() : null;

    int? remaining = null, candidates = null;
    string firstBad = null;
    // The bisect figures need the bad commit and at least one good one. Without them, steps,
    // candidates and first bad all stay null.
    if (bad != null && good.Count > 0) {
      GitResult vars = await _runner.RunAsync(new GitCommand {
        Arguments = ["rev-list", "--bisect-vars", bad, "--not", ..good],
        WorkingDirectory = repositoryPath,
        IsBackgroundRead = true
      }, cancellationToken).ConfigureAwait(false);
      if (vars.Succeeded) {
        Dictionary<string, string> readings = ParseVariables(vars.StandardOutputText);
        remaining = Number(readings, "bisect_steps");
        candidates = Number(readings, "bisect_all");
        // First bad is set only when the revision git proposes to test is the bad commit itself.
        // For example, bad abc1 and bisect_rev abc1 give first bad abc1, while bisect_rev def2
        // gives null.
        firstBad = readings.TryGetValue("bisect_rev", out string revision) && revision == bad ? bad : null;
      }
    }

    return new GitBisectState(true, bad, good, skipped, initial, current, remaining, candidates, firstBad);
  }

  public async Task<GitBisectResult> StartAsync(string repositoryPath, string bad, IReadOnlyList<string> good, CancellationToken cancellationToken)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);
    ArgumentNullException.ThrowIfNull(bad);
    ArgumentNullException.ThrowIfNull(good);
    GitBisectState state = await ReadStateAsync(repositoryPath, cancellationToken).ConfigureAwait(false);
    if (state.InProgress) {
      // Starting again while a bisect is active is refused.
      return Refuse(GitOperationStatus.NotAllowed, Texts.Get("Git.BisectOperations.1"), state);
    }

    // The bad revision comes first and the good ones follow, the order `git bisect start` expects.
    List<string> revisions = [bad, ..good];
    if ((good.Count == 0) || revisions.Any(r => !IsRevision(r))) {
      return Refuse(GitOperationStatus.InvalidPath, Texts.Get("Git.BisectOperations.2"), state);
    }

    if (!await AllExistAsync(repositoryPath, revisions, cancellationToken).ConfigureAwait(false)) {
      return Refuse(GitOperationStatus.NotFound, Texts.Get("Git.BisectOperations.3"), state);
    }

    // Only tracked changes block the start, because the status call below ignores untracked files.
    if (await HasTrackedChangesAsync(repositoryPath, cancellationToken).ConfigureAwait(false)) {
      return Refuse(GitOperationStatus.BlockedByLocalChanges, Texts.Get("Git.BisectOperations.4"), state);
    }

    // The trailing "--" ends the revision list with no paths after it.
    return await RunAsync("start", repositoryPath, ["bisect", "start", ..revisions, "--"], cancellationToken).ConfigureAwait(false);
  }

  public async Task<GitBisectResult> MarkAsync(string repositoryPath, GitBisectMark mark, string revision, CancellationToken cancellationToken)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);
    GitBisectState state = await ReadStateAsync(repositoryPath, cancellationToken).ConfigureAwait(false);
    if (!state.InProgress) {
      return Refuse(GitOperationStatus.NotAllowed, Texts.Get("Git.BisectOperations.5"), state);
    }

    // The enum member name, lowercased, becomes the subcommand. For example, Good becomes "good".
    List<string> arguments = ["bisect", mark.ToString().ToLowerInvariant()];
    // A null revision leaves the subcommand without an argument, so git applies the mark to the
    // current checkout.
    if (revision != null) {
      if (!IsRevision(revision)) {
        return Refuse(GitOperationStatus.InvalidPath, Texts.Get("Git.BisectOperations.6"), state);
      }

      if (!await AllExistAsync(repositoryPath, [revision], cancellationToken).ConfigureAwait(false)) {
        return Refuse(GitOperationStatus.NotFound, Texts.Get("Git.BisectOperations.3"), state);
      }

      arguments.Add(revision);
    }

    // arguments[1] is the lowercased mark, reused as the operation name in the logs.
    return await RunAsync(arguments[1], repositoryPath, arguments, cancellationToken).ConfigureAwait(false);
  }

  public async Task<GitBisectResult> ResetAsync(string repositoryPath, CancellationToken cancellationToken)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);
    GitBisectState state = await ReadStateAsync(repositoryPath, cancellationToken).ConfigureAwait(false);
    return state.InProgress
      ? await RunAsync("reset", repositoryPath, ["bisect", "reset"], cancellationToken).ConfigureAwait(false)
      : Refuse(GitOperationStatus.NotAllowed, Texts.Get("Git.BisectOperations.7"), state);
  }

  /// <summary>
  /// Unlike the probes, this command is not flagged as a background read.
  /// </summary>
  private async Task<GitBisectResult> RunAsync(string operation, string repositoryPath, IReadOnlyList<string> arguments, CancellationToken cancellationToken)
  {
    GitResult result = await _runner.RunAsync(new GitCommand {
      Arguments = arguments,
      WorkingDirectory = repositoryPath
    }, cancellationToken).ConfigureAwait(false);
    // The state is read before the exit code is checked, so success and failure both report what
    // git left behind.
    GitBisectState state = await ReadStateAsync(repositoryPath, cancellationToken).ConfigureAwait(false);
    if (!result.Succeeded) {
      LogFailed(operation, result.ExitCode, result.StandardError);
      return new GitBisectResult(GitOperationStatus.Failed, Texts.Get("Git.BisectOperations.8"), state, result.StandardError);
    }

    LogDone(operation, state.StepsRemaining, state.FirstBad);
    return new GitBisectResult(GitOperationStatus.Succeeded, null, state);
  }

  private GitBisectResult Refuse(GitOperationStatus status, string message, GitBisectState state)
  {
    LogRefused(message);
    return new GitBisectResult(status, message, state);
  }

  /// <summary>
  /// Appending ^{commit} makes git peel each name to a commit, and the check fails when a name
  /// cannot be peeled. Every revision must yield one output line: for example, ["abc", "def"] needs
  /// two lines.
  /// </summary>
  private async Task<bool> AllExistAsync(string repositoryPath, List<string> revisions, CancellationToken cancellationToken)
  {
    GitResult result = await _runner.RunAsync(new GitCommand {
      Arguments = ["rev-parse", "--revs-only", ..revisions.Select(r => r + "^{commit}")],
      WorkingDirectory = repositoryPath,
      IsBackgroundRead = true
    }, cancellationToken).ConfigureAwait(false);
    return result.Succeeded && (result.StandardOutputText.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length == revisions.Count);
  }

  private async Task<bool> HasTrackedChangesAsync(string repositoryPath, CancellationToken cancellationToken)
  {
    GitResult result = await _runner.RunAsync(new GitCommand {
      Arguments = ["status", "--porcelain=v1", "-z", "--untracked-files=no"],
      WorkingDirectory = repositoryPath,
      IsBackgroundRead = true
    }, cancellationToken).ConfigureAwait(false);
    // A failed status call counts as changes, so the start is refused when cleanliness cannot be
    // confirmed. Any output byte means a tracked entry differs.
    return !result.Succeeded || (result.StandardOutput.Length > 0);
  }

  private async Task<string> GitPathAsync(string repositoryPath, string name, CancellationToken cancellationToken)
  {
    GitResult result = await _runner.RunAsync(new GitCommand {
      Arguments = ["rev-parse", "--git-path", name],
      WorkingDirectory = repositoryPath,
      IsBackgroundRead = true
    }, cancellationToken).ConfigureAwait(false);
    // A relative result is resolved against the repository path, and an absolute one is kept as it
    // is.
    return result.Succeeded ? Path.GetFullPath(result.StandardOutputText.Trim(), repositoryPath) : null;
  }

  private static Dictionary<string, string> ParseVariables(string text)
  {
    Dictionary<string, string> variables = new(StringComparer.Ordinal);
    foreach (string line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries)) {
      int index = line.IndexOf('=', StringComparison.Ordinal);
      if (index > 0) {
        // Splits at the first '=' and strips surrounding single quotes, so bisect_steps='3'
        // becomes "3". Lines with no key are skipped, and a repeated key keeps its last value.
        variables[line[..index]] = line[(index + 1)..].Trim('\'');
      }
    }

    return variables;
  }

  /// <summary>
  /// NumberStyles.None rejects signs, spaces and separators. A missing or unparsable value yields
  /// null.
  /// </summary>
  private static int? Number(Dictionary<string, string> values, string name) =>
    values.TryGetValue(name, out string text) && int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out int value) ? value : null;

  /// <summary>
  /// A leading '-' is rejected so the value cannot be taken as a git option. CR, LF and NUL are
  /// rejected too.
  /// </summary>
  private static bool IsRevision(string revision) =>
    !string.IsNullOrWhiteSpace(revision) && !revision.StartsWith('-') && revision.AsSpan().IndexOfAny('\r', '\n', '\0') < 0;

  [LoggerMessage(EventId = 1830, EventName = "Git.BisectDone", Level = LogLevel.Information, Message = "Bisect {Operation} done (steps left {Steps}, first bad {FirstBad})")]
  private partial void LogDone(string operation, int? steps, string firstBad);

  /// <summary>
  /// Refusals log at Debug only, since they come from checks rather than git failures.
  /// </summary>
  [LoggerMessage(EventId = 1831, EventName = "Git.BisectRefused", Level = LogLevel.Debug, Message = "Bisect refused: {Reason}")]
  private partial void LogRefused(string reason);

  [LoggerMessage(EventId = 1832, EventName = "Git.BisectFailed", Level = LogLevel.Warning, Message = "Bisect {Operation} failed (exit code {ExitCode}): {StandardError}")]
  private partial void LogFailed(string operation, int exitCode, string standardError);
}
