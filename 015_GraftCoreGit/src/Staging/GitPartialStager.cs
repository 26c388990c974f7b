using System.Text;
using Graft.Core.Text;
using Microsoft.Extensions.Logging;

namespace Graft.Core.Git.Staging;

/// <summary>
/// Reads the source diff of one working-tree path and applies user-selected
/// hunks or lines of it through <c>git apply --cached</c> (stage),
/// <c>--cached --reverse</c> (unstage) or <c>--reverse</c> (discard). Building
/// the patch and its refusals live in <see cref="GitPatchBuilder"/>; this class
/// only runs the source command and the apply, over an explicit repository
/// working directory.
/// </summary>
public sealed partial class GitPartialStager
{
  /// <summary>A diff larger than this many bytes is refused.</summary>
  private const long MaxDiffBytes = 5L * 1024L * 1024L;

  private readonly GitProcessRunner _runner;
  private readonly ILogger<GitPartialStager> _logger;

  /// <summary>Creates the stager over the shared runner.</summary>
  /// <param name="runner">The runner the diff and apply commands go through.</param>
  /// <param name="logger">The Git logging boundary.</param>
  public GitPartialStager(GitProcessRunner runner, ILogger<GitPartialStager> logger)
  {
    // Both dependencies are required. Every path in the class runs Git through the runner and logs
    // through the logger.
    ArgumentNullException.ThrowIfNull(runner);
    ArgumentNullException.ThrowIfNull(logger);
    _runner = runner;
    _logger = logger;
  }

  /// <summary>
  /// Runs the read-only diff for <paramref name="relativePath"/> — the
  /// index-to-worktree diff when <paramref name="staged"/> is false, the
  /// HEAD-to-index diff when true — and builds the bound <see cref="GitPatchSource"/>,
  /// or a refusal that names why (invalid path, rename, untracked, oversized,
  /// not a plain modification, no changes).
  /// </summary>
  /// <param name="repositoryPath">The repository whose diff source to read.</param>
  /// <param name="relativePath">The changed path, as Git reports it.</param>
  /// <param name="staged">True for the staged column, false for the unstaged one.</param>
  /// <param name="cancellationToken">Cancels the diff run.</param>
  /// <returns>The source, or a typed refusal.</returns>
  public async Task<GitPatchSourceResult> ReadSourceAsync(
    string repositoryPath, string relativePath, bool staged, CancellationToken cancellationToken)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);
    ArgumentNullException.ThrowIfNull(relativePath);
    // Empty paths are refused here. So are paths holding NUL, LF or CR, since those would split
    // NUL-separated output or the diff's line-based text.
    if (
      string.IsNullOrWhiteSpace(relativePath)
      || relativePath.AsSpan().IndexOfAny('\0', '\n', '\r') >= 0
    )
    {
      return Refuse(
        GitOperationStatus.InvalidPath,
        relativePath,
        Texts.Get("Git.PartialStager.105")
      );
    }

    // Pathspec: Windows-native porcelain arrives with `\` separators, but Git
    // pathspecs are '/'-only on Windows too. Only separators are rewritten, so
    // the binding and the `git apply --cached` pathspec both match.
    var pathspec = relativePath.Replace('\\', '/');
    // --literal-pathspecs keeps characters like '*' in a file name from acting as globs.
    // --no-ext-diff and --no-textconv force Git's own diff, which git apply can read back.
    // --no-renames keeps the rename pairing out of this single-path diff. -U3 fixes the context
    // that the hunks and apply rely on.
    var arguments = new List<string>(7)
    {
      "--literal-pathspecs",
      "diff",
      "--no-color",
      "--no-ext-diff",
      "--no-textconv",
      "--no-renames",
      "-U3",
    };
    // With --cached, the diff compares HEAD with the index rather than the index with the
    // worktree.
    if (staged)
    {
      arguments.Add("--cached");
    }

    arguments.Add("--");
    arguments.Add(pathspec);
    var diff = await _runner
      .RunAsync(
        new GitCommand { Arguments = arguments, WorkingDirectory = repositoryPath, IsBackgroundRead = true },
        cancellationToken
      )
      .ConfigureAwait(false);
    // The caller gets only a generic message. Git's stderr goes to the log alone.
    if (!diff.Succeeded)
    {
      LogFailed(pathspec, diff.ExitCode, diff.StandardError);
      return new GitPatchSourceResult(
        GitOperationStatus.Failed,
        Texts.Get("Git.PartialStager.106"),
        null
      );
    }

    // In the staged column a rename must stay whole, so a renamed path is refused.
    if (staged && await IsRenameAsync(repositoryPath, pathspec, cancellationToken).ConfigureAwait(false))
    {
      return Refuse(
        GitOperationStatus.NotAllowed,
        pathspec,
        Texts.Get("Git.PartialStager.107")
      );
    }

    // Empty output is checked before the size and parse steps. That way an untracked file or an
    // unchanged path gets its own refusal instead of a parse result.
    if (diff.StandardOutput.Length == 0)
    {
      // An empty unstaged diff over a path the index does not hold is an
      // untracked file — naming it beats "no changes".
      if (!staged && !await IsTrackedAsync(repositoryPath, pathspec, cancellationToken).ConfigureAwait(false))
      {
        return Refuse(
          GitOperationStatus.NotAllowed,
          pathspec,
          Texts.Get("Git.PartialStager.108")
        );
      }

      return Refuse(
        GitOperationStatus.NoChanges,
        pathspec,
        Texts.Get("Git.PartialStager.109")
      );
    }

    // The limit is measured on the raw output bytes, before any parsing. For example, 5 MiB is
    // 5,242,880 bytes.
    if (diff.StandardOutput.Length > MaxDiffBytes)
    {
      return Refuse(
        GitOperationStatus.NotAllowed,
        pathspec,
        Texts.Get("Git.PartialStager.110")
      );
    }

    var parsed = GitDiffParser.Parse(diff.StandardOutput.Span);
    if (parsed.Kind != GitFileDiffKind.Text)
    {
      // A standalone rename or a whole-binary diff slipping through the flags.
      return Refuse(
        GitOperationStatus.NotAllowed,
        pathspec,
        Texts.Get("Git.PartialStager.111")
      );
    }

    // A diff can parse as a modification yet carry no hunks, for instance when only the mode
    // changed. Nothing is then selectable.
    if (parsed.Hunks.Count == 0)
    {
      return Refuse(
        GitOperationStatus.NoChanges,
        pathspec,
        Texts.Get("Git.PartialStager.112")
      );
    }

    // The header is read from the text form of the same output the hunks were parsed from, so both
    // describe one diff.
    var header = ReadHeader(diff.StandardOutputText);
    LogRead(pathspec, staged, parsed.Hunks.Count);
    return new GitPatchSourceResult(
      GitOperationStatus.Succeeded,
      null,
      new GitPatchSource(pathspec, header.Kind, header.Mode, staged, parsed.Hunks)
    );
  }

  /// <summary>Applies the chosen hunks and lines to the index — partial staging.</summary>
  public Task<GitOperationResult> StageAsync(
    string repositoryPath,
    GitPatchSource source,
    IReadOnlyList<GitPatchSelection> selection,
    CancellationToken cancellationToken
  ) => ApplyAsync(repositoryPath, source, selection, GitPatchMode.Stage, cancellationToken);

  /// <summary>Applies the inverse of the chosen hunks and lines to the index — partial unstaging.</summary>
  public Task<GitOperationResult> UnstageAsync(
    string repositoryPath,
    GitPatchSource source,
    IReadOnlyList<GitPatchSelection> selection,
    CancellationToken cancellationToken
  ) => ApplyAsync(repositoryPath, source, selection, GitPatchMode.Unstage, cancellationToken);

  /// <summary>Applies the inverse of the chosen hunks and lines to the working tree — partial discard.</summary>
  public Task<GitOperationResult> DiscardAsync(
    string repositoryPath,
    GitPatchSource source,
    IReadOnlyList<GitPatchSelection> selection,
    CancellationToken cancellationToken
  ) => ApplyAsync(repositoryPath, source, selection, GitPatchMode.Discard, cancellationToken);

  private async Task<GitOperationResult> ApplyAsync(
    string repositoryPath,
    GitPatchSource source,
    IReadOnlyList<GitPatchSelection> selection,
    GitPatchMode mode,
    CancellationToken cancellationToken
  )
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);
    ArgumentNullException.ThrowIfNull(source);
    ArgumentNullException.ThrowIfNull(selection);
    var built = GitPatchBuilder.Build(source, selection, mode);
    // A null patch means the builder refused the selection. Its error may itself be null, hence
    // the empty-string fallback for the log.
    if (built.Patch is null)
    {
      LogRefused(source.Path, mode, built.Error ?? string.Empty);
      return new GitOperationResult(GitOperationStatus.NotAllowed, built.Error, null);
    }

    // --whitespace=nowarn keeps whitespace notices about the selected lines out of stderr.
    var arguments = new List<string>(2) { "apply", "--whitespace=nowarn" };
    // The flags map to the modes as follows: Stage uses --cached; Unstage uses --cached --reverse;
    // Discard uses --reverse alone. Discard therefore acts on the working tree and leaves the
    // index untouched.
    if (mode != GitPatchMode.Discard)
    {
      arguments.Add("--cached");
    }

    if (mode != GitPatchMode.Stage)
    {
      arguments.Add("--reverse");
    }

    // The "-" argument makes git apply read the patch from standard input.
    arguments.Add("-");

    // The patch travels over stdin and never through a shell or a temp path.
    var stdin = new UTF8Encoding(false).GetBytes(built.Patch);
    var result = await GitInputRunner
      .RunAsync(
        _runner,
        new GitCommand { Arguments = arguments, WorkingDirectory = repositoryPath },
        stdin,
        cancellationToken
      )
      .ConfigureAwait(false);
    if (!result.Succeeded)
    {
      LogApplyFailed(source.Path, mode, result.ExitCode, result.TimedOut, result.StandardError);
      // Unlike a failed read, a failed apply returns Git's stderr to the caller as detail.
      return new GitOperationResult(
        GitOperationStatus.Failed,
        Texts.Get("Git.PartialStager.113"),
        result.StandardError
      );
    }

    LogApplied(source.Path, mode, result.Elapsed.TotalMilliseconds);
    return GitOperationResult.Success;
  }

  /// <summary>True when the change under <paramref name="pathspec"/> is a rename — it must stage whole.</summary>
  private async Task<bool> IsRenameAsync(string repositoryPath, string pathspec, CancellationToken cancellationToken)
  {
    var diff = await _runner
      .RunAsync(
        new GitCommand
        {
          Arguments = ["diff", "--cached", "--name-status", "-z", "-M", "--diff-filter=RC"],
          WorkingDirectory = repositoryPath,
          IsBackgroundRead = true,
        },
        cancellationToken
      )
      .ConfigureAwait(false);
    if (!diff.Succeeded)
    {
      // If the rename probe fails, the path counts as not renamed and the read goes on. The diff
      // itself has already succeeded by this point.
      return false;
    }

    // `R<n>\0old\0new\0` or `C<n>\0source\0copy\0`: the path may be the old or the new name.
    var tokens = diff.StandardOutputText.Split('\0', StringSplitOptions.RemoveEmptyEntries);
    // Name-status with -z prints each entry as three NUL-separated tokens, status then two paths.
    // Empty tokens are dropped, so stepping by three keeps the alignment, and a short trailing
    // group is never read.
    for (var i = 0; i + 2 < tokens.Length; i += 3)
    {
      // Either name may match, because a rename or copy changes both the old and the new path.
      // Ordinal comparison matches the literal pathspec exactly.
      if (
        string.Equals(tokens[i + 1], pathspec, StringComparison.Ordinal)
        || string.Equals(tokens[i + 2], pathspec, StringComparison.Ordinal)
      )
      {
        return true;
      }
    }

    return false;
  }

  /// <summary>True when the index already holds <paramref name="pathspec"/>.</summary>
  private async Task<bool> IsTrackedAsync(string repositoryPath, string pathspec, CancellationToken cancellationToken)
  {
    var listed = await _runner
      .RunAsync(
        new GitCommand
        {
          Arguments = ["--literal-pathspecs", "ls-files", "--cached", "-z", "--", pathspec],
          WorkingDirectory = repositoryPath,
          IsBackgroundRead = true,
        },
        cancellationToken
      )
      .ConfigureAwait(false);
    // A failed ls-files also reads as "not tracked", so the caller reports an untracked file.
    return listed.Succeeded && listed.StandardOutput.Length > 0;
  }

  /// <summary>Reads the header of the diff — its mode line and whether the file is added or deleted.</summary>
  private static (GitPatchFileKind Kind, string? Mode) ReadHeader(string diffText)
  {
    // Lines are split on '\n' only, and Trim drops any trailing '\r' from the mode value.
    foreach (var rawLine in diffText.Split('\n'))
    {
      // The first hunk header ends the header block; hunk bodies are not scanned.
      if (rawLine.StartsWith("@@", StringComparison.Ordinal))
      {
        break;
      }

      if (rawLine.StartsWith("new file mode ", StringComparison.Ordinal))
      {
        return (GitPatchFileKind.Added, rawLine["new file mode ".Length..].Trim());
      }

      if (rawLine.StartsWith("deleted file mode ", StringComparison.Ordinal))
      {
        return (GitPatchFileKind.Deleted, rawLine["deleted file mode ".Length..].Trim());
      }
    }

    // If there is no new-file or deleted-file line before the first hunk, the file is a plain
    // modification with no mode recorded.
    return (GitPatchFileKind.Modified, null);
  }

  /// <summary>
  /// Every refusal is logged at Debug with no mode, because no apply mode exists yet while reading.
  /// </summary>
  private GitPatchSourceResult Refuse(GitOperationStatus status, string path, string message)
  {
    LogRefused(path, null, message);
    return new GitPatchSourceResult(status, message, null);
  }

  [LoggerMessage(
    EventId = 1810,
    EventName = "Git.PatchSourceRead",
    Level = LogLevel.Debug,
    Message = "Partial patch source {Path} read (staged {Staged}, {HunkCount} hunks)"
  )]
  private partial void LogRead(string path, bool staged, int hunkCount);

  [LoggerMessage(
    EventId = 1811,
    EventName = "Git.PatchRefused",
    Level = LogLevel.Debug,
    Message = "Partial patch for {Path} refused (mode {Mode}): {Reason}"
  )]
  private partial void LogRefused(string path, GitPatchMode? mode, string reason);

  [LoggerMessage(
    EventId = 1812,
    EventName = "Git.PatchSourceFailed",
    Level = LogLevel.Warning,
    Message = "Reading the diff of {Path} for a partial patch failed (exit code {ExitCode}): {StandardError}"
  )]
  private partial void LogFailed(string path, int exitCode, string standardError);

  [LoggerMessage(
    EventId = 1813,
    EventName = "Git.PatchApplied",
    Level = LogLevel.Information,
    Message = "Partial patch of {Path} applied ({Mode}) in {ElapsedMs} ms"
  )]
  private partial void LogApplied(string path, GitPatchMode mode, double elapsedMs);

  [LoggerMessage(
    EventId = 1814,
    EventName = "Git.PatchApplyFailed",
    Level = LogLevel.Warning,
    Message = "git apply of the partial patch of {Path} ({Mode}) failed (exit code {ExitCode}, timed out {TimedOut}): {StandardError}"
  )]
  private partial void LogApplyFailed(string path, GitPatchMode mode, int exitCode, bool timedOut, string standardError);
}
