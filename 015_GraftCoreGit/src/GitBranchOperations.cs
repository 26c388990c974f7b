namespace Graft.Core.Git;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

/// <summary>
/// Working-tree-changing branch and fetch operations: switch, create, fetch, pull and push.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="GitBranchOperations"/> is the executing counterpart of <see cref="GitBranchReader"/>
/// on the "clearly defined local Git operations" the product supports: switching, creating,
/// fetching, a fast-forward-only pull, and a direct push.
/// </para>
/// <para>
/// Ordinary outcomes that a person caused or can resolve are returned as
/// <see cref="GitOperationResult"/> so the caller can present them as status rather than as
/// errors. The operations' common causes are deliberately <em>not</em> surfaced as an exit code
/// plus raw output:
/// </para>
/// <list type="bullet">
/// <item><description>Switching over local changes — very common, preflight-free, and not harmful:
/// HEAD does not move, so the local commits are not lost.</description></item>
/// <item><description>Creating a branch that already exists.</description></item>
/// <item><description>Pulling when the local branch has diverged too far to fast-forward.</description></item>
/// <item><description>Pushing while the remote has commits the local branch does not.</description></item>
/// </list>
/// <para>
/// Each of these has a dedicated <see cref="GitOperationStatus"/> so the UI can explain it and
/// offer the right next action — it is never presented as a resolved success.
/// </para>
/// <para>
/// The branch is always passed as a fixed command argument, never composed into a shell string.
/// The repository is named by <see cref="GitCommand.WorkingDirectory"/>, never by a
/// <c>-C &lt;path&gt;</c> argument the user controls. <c>GIT_TERMINAL_PROMPT=0</c> is already set
/// by <see cref="GitProcessRunner"/>, so a network operation that needs credentials <em>fails</em>
/// instead of hanging on a prompt.
/// </para>
/// </remarks>
public sealed partial class GitBranchOperations
{
  // Git revision expressions for the current branch's upstream. @{upstream} is the documented
  // spelling; @{u} is an abbreviation of it that the manual warns must not be used in scripts,
  // so this is the only spelling this file carries.
  private const string UpstreamRevision = "@{upstream}";

  private readonly GitProcessRunner _runner;
  private readonly ILogger<GitBranchOperations> _logger;

  /// <summary>Creates the operations.</summary>
  /// <param name="runner">The shared, bounded Git runner.</param>
  /// <param name="logger">Where operation outcomes are recorded.</param>
  public GitBranchOperations(GitProcessRunner runner, ILogger<GitBranchOperations> logger)
  {
    ArgumentNullException.ThrowIfNull(runner);
    ArgumentNullException.ThrowIfNull(logger);

    this._runner = runner;
    this._logger = logger;
  }

  /// <summary>Switches to an existing local branch.</summary>
  /// <param name="repositoryPath">The working tree.</param>
  /// <param name="branch">The local branch to switch to.</param>
  /// <param name="cancellationToken">Cancellation.</param>
  /// <returns>The outcome.</returns>
  public async Task<GitOperationResult> SwitchAsync(string repositoryPath, string branch, CancellationToken cancellationToken)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);
    ArgumentException.ThrowIfNullOrWhiteSpace(branch);

    // The full refs/heads/ prefix keeps a remote-tracking ref or a tag of the same name from
    // counting as an existing local branch.
    bool exists = await this.RefExistsAsync(repositoryPath, "refs/heads/" + branch, cancellationToken).ConfigureAwait(false);
    if (!exists)
    {
      return this.Finish(
          "switch",
          new GitOperationResult(
              GitOperationStatus.Failed,
              Text.Texts.Format("Git.BranchOperations.9", branch)));
    }

    // Checking existence first gives an unknown branch its own message, instead of leaving switch
    // to guess at a remote branch.
    GitResult result = await this.RunAsync(
        repositoryPath,
        ["switch", branch],
        GitCommand.DefaultTimeout,
        cancellationToken).ConfigureAwait(false);

    return this.Finish(
        "switch",
        result.Succeeded ? GitOperationResult.Success : await this.ExplainSwitchFailureAsync(repositoryPath, result, cancellationToken).ConfigureAwait(false));
  }

  /// <summary>Switches to a tracking local branch for a remote-tracking ref.</summary>
  /// <param name="repositoryPath">The working tree.</param>
  /// <param name="remoteBranch">The remote-tracking ref, such as <c>origin/main</c>.</param>
  /// <param name="cancellationToken">Cancellation.</param>
  /// <returns>The outcome.</returns>
  public async Task<GitOperationResult> SwitchToRemoteAsync(string repositoryPath, string remoteBranch, CancellationToken cancellationToken)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);
    ArgumentException.ThrowIfNullOrWhiteSpace(remoteBranch);

    // The remote is already known from the remotes list, so this rejects a malformed ref rather
    // than guessing at one.
    int slash = remoteBranch.IndexOf('/', StringComparison.Ordinal);
    // The slash checks reject "/main" (slash at 0) and "origin/" (trailing slash) before Git is
    // asked. The ref check is short-circuited, so it only runs on a name with both a remote part
    // and a branch part.
    if (slash <= 0 || slash == remoteBranch.Length - 1 || !await this.RefExistsAsync(repositoryPath, "refs/remotes/" + remoteBranch, cancellationToken).ConfigureAwait(false))
    {
      return this.Finish(
          "switch-remote",
          new GitOperationResult(
              GitOperationStatus.Failed,
              Text.Texts.Format("Git.BranchOperations.9", remoteBranch)));
    }

    // Only the first segment is stripped, so "origin/feature/x" (first slash at 6) becomes the
    // local name "feature/x".
    string localName = remoteBranch[(slash + 1)..];

    // When a local branch of that name already exists, it is switched to as is. switch --track
    // would otherwise try to create a second branch with the same name.
    if (await this.RefExistsAsync(repositoryPath, "refs/heads/" + localName, cancellationToken).ConfigureAwait(false))
    {
      return await this.SwitchAsync(repositoryPath, localName, cancellationToken).ConfigureAwait(false);
    }

    GitResult result = await this.RunAsync(
        repositoryPath,
        ["switch", "--track", remoteBranch],
        GitCommand.DefaultTimeout,
        cancellationToken).ConfigureAwait(false);

    return this.Finish(
        "switch-remote",
        result.Succeeded ? GitOperationResult.Success : await this.ExplainSwitchFailureAsync(repositoryPath, result, cancellationToken).ConfigureAwait(false));
  }

  /// <summary>Creates a branch at the current commit and switches to it.</summary>
  /// <remarks>
  /// <c>git switch -c</c> refuses to move over local changes, so working on someone else's
  /// unsaved work is impossible by construction — see the class remarks. The new branch always
  /// starts at the current commit, never at origin's default branch: forking off <c>main</c> on a
  /// branch nobody asked about and silently taking someone's unfinished edits with it is the
  /// surprising option.
  /// </remarks>
  /// <param name="repositoryPath">The working tree.</param>
  /// <param name="name">The new branch's name.</param>
  /// <param name="cancellationToken">Cancellation.</param>
  /// <returns>The outcome.</returns>
  public Task<GitOperationResult> CreateAsync(string repositoryPath, string name, CancellationToken cancellationToken)
      => this.CreateAsync(repositoryPath, name, startPoint: null, cancellationToken);

  /// <summary>Creates a branch at <paramref name="startPoint"/> and switches to it.</summary>
  /// <param name="repositoryPath">The working tree.</param>
  /// <param name="name">The new branch's name.</param>
  /// <param name="startPoint">The commit to start it at, or <see langword="null"/> for the current commit.</param>
  /// <param name="cancellationToken">Cancellation.</param>
  /// <returns>The outcome. <see cref="GitOperationStatus.NotFound"/> is returned when
  /// <paramref name="startPoint"/> is not a known commit, before anything is changed.</returns>
  /// <remarks>
  /// <see cref="CreateAsync(string, string, CancellationToken)"/> starts the branch at the
  /// current commit, which is right for "Create from current commit" and simply not what is
  /// wanted for "fork from my own local main". The start point is always a validated ref the
  /// caller enumerated itself — branches from the branch reader, remote-tracking refs, or the
  /// remote's default head — never a typed string.
  /// </remarks>
  public async Task<GitOperationResult> CreateAsync(string repositoryPath, string name, string? startPoint, CancellationToken cancellationToken)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);
    ArgumentNullException.ThrowIfNull(name);

    // check-ref-format validates the whole name against Git's own rules — leading/trailing
    // separators, ".." anywhere, control bytes, or a ".lock" suffix — in one step.
    if (name.Length == 0 || name[0] == '-'
        || !(await this.RunAsync(repositoryPath, ["check-ref-format", "--branch", name], GitCommand.DefaultTimeout, cancellationToken).ConfigureAwait(false)).Succeeded)
    {
      return this.Finish(
          "create",
          new GitOperationResult(
              GitOperationStatus.InvalidName,
              Text.Texts.Get("Git.BranchOperations.10")));
    }

    // Checking the exact full ref separates "already exists" from other switch -c failures, which
    // would otherwise come back as plain failures.
    if (await this.RefExistsAsync(repositoryPath, "refs/heads/" + name, cancellationToken).ConfigureAwait(false))
    {
      return this.Finish(
          "create",
          new GitOperationResult(
              GitOperationStatus.AlreadyExists,
              Text.Texts.Format("Git.BranchOperations.11", name)));
    }

    if (startPoint is not null)
    {
      // "^{commit}" rather than just "verify": a tag or a tree would satisfy the unsuffixed
      // check and then create a detached switch to something that is not a commit at all,
      // when the caller asked for a branch.
      if (startPoint.Length == 0 || startPoint[0] == '-' || !await this.RefExistsAsync(repositoryPath, startPoint + "^{commit}", cancellationToken).ConfigureAwait(false))
      {
        return this.Finish(
            "create",
            new GitOperationResult(
                GitOperationStatus.NotFound,
                Text.Texts.Format("Git.BranchOperations.12", startPoint)));
      }
    }

    // The capacity covers the common case. The list grows to four entries only when a start point
    // is given.
    var args = new List<string>(3) { "switch", "-c", name };
    if (startPoint is not null)
    {
      // The start point is appended last, so switch -c reads it as the commit to branch from, not
      // as the branch name.
      args.Add(startPoint);
    }

    GitResult result = await this.RunAsync(repositoryPath, args, GitCommand.DefaultTimeout, cancellationToken).ConfigureAwait(false);

    return this.Finish(
        "create",
        result.Succeeded ? GitOperationResult.Success : await this.ExplainSwitchFailureAsync(repositoryPath, result, cancellationToken).ConfigureAwait(false));
  }

  /// <summary>Reads the configured URL of a repository's main remote, the basis of the fork suggestion.</summary>
  /// <remarks>
  /// "origin" wins over whatever sorts first: a working tree can have an <c>upstream</c> remote
  /// pointing at someone else's canonical copy while <c>origin</c> is the contributor's own.
  /// </remarks>
  /// <param name="repositoryPath">The working tree.</param>
  /// <param name="cancellationToken">Cancellation.</param>
  /// <param name="remotes">The repository's remote list cache, or <see langword="null"/> to read the remote list directly.</param>
  /// <returns>The URL, or <see langword="null"/> when there is no remote or its URL cannot be read.</returns>
  public async Task<string?> ReadMainRemoteUrlAsync(string repositoryPath, CancellationToken cancellationToken, GitRemoteList? remotes = null)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);

    IReadOnlyList<string> names = remotes is null
        ? await this.ListRemotesAsync(repositoryPath, cancellationToken).ConfigureAwait(false)
        : await remotes.GetAsync(cancellationToken).ConfigureAwait(false);
    // "origin" is preferred. Otherwise the first name in Git's listing is used, and an empty list
    // means there is no main remote.
    string? main = names.Contains("origin") ? "origin" : names.Count > 0 ? names[0] : null;
    if (main is null)
    {
      return null;
    }

    GitResult result = await this.RunAsync(
        repositoryPath,
        ["remote", "get-url", "--", main],
        GitCommand.DefaultTimeout,
        cancellationToken).ConfigureAwait(false);
    // A successful command with blank output is still treated as "no URL", so callers never
    // receive an empty string.
    return result.Succeeded && result.StandardOutputText.Trim() is { Length: > 0 } url ? url : null;
  }

  /// <summary>Downloads every object the remotes offer and forgets remote-tracking refs they deleted.</summary>
  /// <remarks>
  /// The fetch runs without a timeout, since its duration depends on how much the remotes have
  /// to send.
  /// </remarks>
  /// <param name="repositoryPath">The working tree.</param>
  /// <param name="cancellationToken">Cancellation.</param>
  /// <returns>The outcome; <see cref="GitOperationStatus.NoRemote"/> before any fetch runs when there are no remotes.</returns>
  public async Task<GitOperationResult> FetchAsync(string repositoryPath, CancellationToken cancellationToken)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);

    // A failed remote listing also yields an empty list, so it is reported as NoRemote rather than
    // as a fetch failure.
    if ((await this.ListRemotesAsync(repositoryPath, cancellationToken).ConfigureAwait(false)).Count == 0)
    {
      return this.Finish("fetch", NoRemote);
    }

    GitResult result = await this.RunAsync(
        repositoryPath,
        ["fetch", "--all", "--prune"],
        Timeout.InfiniteTimeSpan,
        cancellationToken).ConfigureAwait(false);

    return this.Finish("fetch", result.Succeeded ? GitOperationResult.Success : Failed(NetworkFailure, result));
  }

  /// <summary>Brings the current branch up to date by fetching and then fast-forwarding.</summary>
  /// <remarks>
  /// <c>--ff-only</c> is the entire policy. It cannot move HEAD sideways and cannot create a merge:
  /// Graft does not create commits, and a pull that merged would be the first operation that did.
  /// A branch that has diverged gets <see cref="GitOperationStatus.NeedsMerge"/> with the branch
  /// untouched, rather than a messy history.
  /// </remarks>
  /// <param name="repositoryPath">The working tree.</param>
  /// <param name="cancellationToken">Cancellation.</param>
  /// <returns>The outcome.</returns>
  public async Task<GitOperationResult> PullAsync(string repositoryPath, CancellationToken cancellationToken)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);

    // Checked before the fetch, so a detached HEAD never costs a network round trip just to say
    // that there was nothing to pull.
    if (await this.ReadCurrentBranchAsync(repositoryPath, cancellationToken).ConfigureAwait(false) is null)
    {
      return this.Finish(
          "pull",
          new GitOperationResult(
              GitOperationStatus.NoCurrentBranch,
              Text.Texts.Get("Git.BranchOperations.13")));
    }

    // The upstream is checked before the fetch, so a branch with nothing to pull from never
    // triggers network work.
    if (!await this.HasUpstreamAsync(repositoryPath, cancellationToken).ConfigureAwait(false))
    {
      return this.Finish(
          "pull",
          new GitOperationResult(
              GitOperationStatus.NoUpstream,
              Text.Texts.Get("Git.BranchOperations.14")));
    }

    // Without --all this fetches only Git's default remote for the current branch. That is enough
    // to refresh the upstream ref the merge below reads.
    GitResult fetch = await this.RunAsync(repositoryPath, ["fetch", "--prune"], Timeout.InfiniteTimeSpan, cancellationToken).ConfigureAwait(false);
    if (!fetch.Succeeded)
    {
      return this.Finish("pull", Failed(NetworkFailure, fetch));
    }

    // The merge runs only after a successful fetch, so it compares against the freshly updated
    // upstream ref. --ff-only either moves the branch forward or leaves it as it was.
    GitResult merge = await this.RunAsync(repositoryPath, ["merge", "--ff-only", UpstreamRevision], GitCommand.DefaultTimeout, cancellationToken).ConfigureAwait(false);
    if (merge.Succeeded)
    {
      return this.Finish("pull", GitOperationResult.Success);
    }

    (int ahead, int behind) = await this.CountAheadBehindAsync(repositoryPath, cancellationToken).ConfigureAwait(false);
    // Commits on both sides mean no fast-forward is possible. Any other failure, including a (0,
    // 0) from a failed count, goes to the local-changes check.
    if (ahead > 0 && behind > 0)
    {
      return this.Finish(
          "pull",
          new GitOperationResult(
              GitOperationStatus.NeedsMerge,
              Text.Texts.Get("Git.BranchOperations.15"),
              merge.StandardError));
    }

    // The local-changes explanation is reused here because a fast-forward also refuses to
    // overwrite local edits.
    return this.Finish("pull", await this.ExplainSwitchFailureAsync(repositoryPath, merge, cancellationToken).ConfigureAwait(false));
  }

  /// <summary>Publishes the current branch to its upstream, never forcing.</summary>
  /// <remarks>
  /// A branch with no upstream gets <c>-u</c> against the main remote: this is how a brand-new
  /// branch is actually published, and without it the push would fail with a confusing error on
  /// the branch a contributor just created. <c>--porcelain</c> exists solely so a rejected push
  /// can be recognized from the status flag on each ref's result line.
  /// </remarks>
  /// <param name="repositoryPath">The working tree.</param>
  /// <param name="cancellationToken">Cancellation.</param>
  /// <returns>The outcome.</returns>
  public async Task<GitOperationResult> PushAsync(string repositoryPath, CancellationToken cancellationToken)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);

    string? branch = await this.ReadCurrentBranchAsync(repositoryPath, cancellationToken).ConfigureAwait(false);
    if (branch is null)
    {
      return this.Finish(
          "push",
          new GitOperationResult(
              GitOperationStatus.NoCurrentBranch,
              Text.Texts.Get("Git.BranchOperations.13")));
    }

    bool hasUpstream = await this.HasUpstreamAsync(repositoryPath, cancellationToken).ConfigureAwait(false);
    string[] args;
    // With an upstream configured, a bare push sends the current branch to its configured
    // destination.
    if (hasUpstream)
    {
      args = ["push", "--porcelain"];
    }
    else
    {
      IReadOnlyList<string> remotes = await this.ListRemotesAsync(repositoryPath, cancellationToken).ConfigureAwait(false);
      if (remotes.Count == 0)
      {
        return this.Finish("push", NoRemote);
      }

      // The remote is picked by the same rule as ReadMainRemoteUrlAsync, so the suggested URL and
      // the publish target agree.
      string mainRemote = remotes.Contains("origin") ? "origin" : remotes[0];
      // -u records the pushed ref as the upstream, so the next push or pull from this branch takes
      // the hasUpstream path.
      args = ["push", "--porcelain", "-u", mainRemote, branch];
    }

    // No timeout is applied, because a push's duration depends on how much has to be uploaded.
    GitResult result = await this.RunAsync(repositoryPath, args, Timeout.InfiniteTimeSpan, cancellationToken).ConfigureAwait(false);
    if (result.Succeeded)
    {
      return this.Finish("push", GitOperationResult.Success);
    }

    // Classified two independent ways because "rejected" and "diverged" are not the same fact:
    // non-fast-forward is a property of the ref being pushed (the remote branch moved — possibly
    // only because the local one did), while "local commits the remote lacks" is a property of
    // the two being out of sync, which is what says a pull is the useful next step rather than
    // just a push that the remote refused. Either one alone is reported as needing a pull.
    if (IsRejected(result) || (hasUpstream && (await this.CountAheadBehindAsync(repositoryPath, cancellationToken).ConfigureAwait(false)).Behind > 0))
    {
      return this.Finish(
          "push",
          new GitOperationResult(
              GitOperationStatus.NeedsPull,
              Text.Texts.Get("Git.BranchOperations.16"),
              result.StandardError));
    }

    // Whatever remains is reported as a network failure with Git's error text attached.
    return this.Finish("push", Failed(NetworkFailure, result));
  }

  /// <summary>A rejected push's per-ref status lines: <c>!&lt;tab&gt;&lt;ref&gt;:&lt;reason&gt;</c>.</summary>
  private static bool IsRejected(GitResult result)
      => result.StandardOutputText.Split('\n').Any(static line => line.StartsWith('!'));

  private static string NetworkFailure => Text.Texts.Get("Git.BranchOperations.18");

  private static GitOperationResult Failed(string message, GitResult result)
      => new(GitOperationStatus.Failed, message, result.StandardError);

  private Task<GitResult> RunAsync(string repositoryPath, IReadOnlyList<string> arguments, TimeSpan timeout, CancellationToken cancellationToken)
      => this._runner.RunAsync(new GitCommand { Arguments = arguments, WorkingDirectory = repositoryPath, Timeout = timeout }, cancellationToken);

  /// <summary>Exact full ref — never a basename, so <c>master-backup</c> cannot count as <c>master</c>.</summary>
  private async Task<bool> RefExistsAsync(string repositoryPath, string fullRef, CancellationToken cancellationToken)
  {
    GitResult result = await this.RunAsync(
        repositoryPath,
        ["rev-parse", "--verify", "--quiet", fullRef],
        GitCommand.DefaultTimeout,
        cancellationToken).ConfigureAwait(false);

    return result.Succeeded;
  }

  private async Task<bool> HasUpstreamAsync(string repositoryPath, CancellationToken cancellationToken)
  {
    GitResult result = await this.RunAsync(
        repositoryPath,
        ["rev-parse", "--verify", "--quiet", UpstreamRevision],
        GitCommand.DefaultTimeout,
        cancellationToken).ConfigureAwait(false);

    return result.Succeeded;
  }

  private async Task<string?> ReadCurrentBranchAsync(string repositoryPath, CancellationToken cancellationToken)
  {
    GitResult result = await this.RunAsync(
        repositoryPath,
        ["symbolic-ref", "--quiet", "--short", "HEAD"],
        GitCommand.DefaultTimeout,
        cancellationToken).ConfigureAwait(false);

    // symbolic-ref --quiet fails on a detached HEAD, which becomes null, the "no current branch"
    // signal.
    return result.Succeeded ? result.StandardOutputText.Trim() : null;
  }

  private async Task<List<string>> ListRemotesAsync(string repositoryPath, CancellationToken cancellationToken)
  {
    GitResult result = await this.RunAsync(repositoryPath, ["remote"], GitCommand.DefaultTimeout, cancellationToken).ConfigureAwait(false);
    // Empty and whitespace-only lines are dropped, so a repository with no remotes gives an empty
    // list. A failed listing gives an empty list too.
    return result.Succeeded
        ? result.StandardOutputText.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList()
        : [];
  }

  /// <summary>
  /// How far the current branch is ahead of, and behind, its <see cref="UpstreamRevision"/>.
  /// A malformed answer is <c>(0, 0)</c>.
  /// </summary>
  private async Task<(int Ahead, int Behind)> CountAheadBehindAsync(string repositoryPath, CancellationToken cancellationToken)
  {
    GitResult result = await this.RunAsync(
        repositoryPath,
        ["rev-list", "--left-right", "--count", "HEAD...@{upstream}"],
        GitCommand.DefaultTimeout,
        cancellationToken).ConfigureAwait(false);

    // rev-list --left-right --count on HEAD...@{upstream} prints two counts: commits only on the
    // left (HEAD, so ahead) and commits only on the right (upstream, so behind). For "3\t5" this
    // returns (3, 5). Splitting on tabs, spaces and line ends tolerates either separator and a
    // trailing newline.
    string[] parts = result.StandardOutputText.Split(['\t', ' ', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries);
    // NumberStyles.None rejects signs, spaces and thousands separators, so only plain digit runs
    // parse. A failed command, a count other than two, or an unparsable part all collapse to (0,
    // 0), which the callers read as "not diverged".
    return result.Succeeded
        && parts.Length == 2
        && int.TryParse(parts[0], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int ahead)
        && int.TryParse(parts[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int behind)
        ? (ahead, behind)
        : (0, 0);
  }

  /// <summary>
  /// Separates the common switch/create failure caused by local changes, which needs different
  /// copy and a different next action, from everything else, which is reported as a plain
  /// failure with Git's output.
  /// </summary>
  private async Task<GitOperationResult> ExplainSwitchFailureAsync(string repositoryPath, GitResult failed, CancellationToken cancellationToken)
  {
    // `status --porcelain` is the single-command equivalent of checking both indexed and
    // unindexed changes, which is exactly what a switch refuses on.
    GitResult status = await this.RunAsync(repositoryPath, ["status", "--porcelain"], GitCommand.DefaultTimeout, cancellationToken).ConfigureAwait(false);
    // Any porcelain output means a tracked or untracked change exists, so the failure is blamed on
    // local changes. If status itself fails, or the tree is clean, the original failure is
    // reported as a plain failure with its own error text.
    return status.Succeeded && status.StandardOutputBytes > 0
        ? new GitOperationResult(
            GitOperationStatus.BlockedByLocalChanges,
            Text.Texts.Get("Git.BranchOperations.19"),
            failed.StandardError)
        : Failed(Text.Texts.Get("Git.BranchOperations.20"), failed);
  }

  private GitOperationResult Finish(string operation, GitOperationResult result)
  {
    // Null details are logged as an empty string, so the message template always receives a value.
    this.LogOperation(
        operation,
        result.Status,
        result.Details ?? string.Empty);

    return result;
  }

  /// <summary>
  /// This is built once and shared, so every NoRemote outcome is the same instance with the same
  /// message.
  /// </summary>
  private static GitOperationResult NoRemote { get; } = new(
      GitOperationStatus.NoRemote,
      Text.Texts.Get("Git.BranchOperations.17"));

  /// <summary>A Git branch operation finished with a result the UI explains, not a thrown error.</summary>
  /// <param name="operation">The operation that completed.</param>
  /// <param name="status">The outcome's status.</param>
  /// <param name="details">The outcome's detail, which can be empty.</param>
  [LoggerMessage(EventId = 1760, EventName = "Git.BranchOperation", Level = LogLevel.Debug, Message = "Branch operation {Operation}: {Status} {Details}")]
  private partial void LogOperation(string operation, GitOperationStatus status, string details);
}
