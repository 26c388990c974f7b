using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Graft.Core.Git;

/// <summary>
/// Writes the git index: staging, unstaging and discarding paths, resolving
/// a conflicted path by taking one side, and committing the staged index.
/// <para>
/// Every path list is passed literally via <c>--literal-pathspecs</c> followed
/// by <c>--</c>, so paths are never interpreted as glob patterns, pathspec
/// magic, or options. Paths are expected relative to the repository root;
/// directories stage recursively.
/// </para>
/// </summary>
public sealed partial class GitIndexWriter
{
    /// <summary>
    /// Five minutes leaves room for slow hooks and signing while still killing a commit that waits
    /// forever on a prompt; changing it also changes the seconds shown in the timeout exception
    /// message.
    /// </summary>
    private static readonly TimeSpan _commitTimeout = TimeSpan.FromMinutes(5);

    private readonly GitProcessRunner _runner;
    private readonly ILogger<GitIndexWriter> _logger;

    /// <summary>Creates a writer that runs its commands through <paramref name="runner"/>.</summary>
    public GitIndexWriter(GitProcessRunner runner, ILogger<GitIndexWriter> logger)
    {
        ArgumentNullException.ThrowIfNull(runner);
        ArgumentNullException.ThrowIfNull(logger);
        _runner = runner;
        _logger = logger;
    }

    /// <summary>
    /// Stages the given paths: <c>git add -- &lt;paths&gt;</c>. Directories are
    /// added recursively. A deleted path may be included — its removal is
    /// staged. Staging does not move <c>HEAD</c> and is safe during a merge or
    /// rebase: with unmerged paths in the index, staging a resolved path clears
    /// its conflict.
    /// </summary>
    public Task<GitWriteResult> StageAsync(string workingDirectory, IReadOnlyList<string> paths, CancellationToken cancellationToken)
    {
        ValidatePaths(workingDirectory, paths);
        return RunAsync("stage", workingDirectory, ["--literal-pathspecs", "add", "--", .. paths], cancellationToken);
    }

    /// <summary>
    /// Stages everything in the working tree, tracked changes and untracked
    /// files alike: <c>git add --all</c>. Deletions are staged too.
    /// </summary>
    public Task<GitWriteResult> StageAllAsync(string workingDirectory, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(workingDirectory);
        return RunAsync("stage all", workingDirectory, ["add", "--all"], cancellationToken);
    }

    /// <summary>
    /// Unstages the given paths: <c>git restore --staged</c>, which resets the
    /// paths' index entries to <c>HEAD</c> without touching the working tree —
    /// edits are kept. In an unborn repository there is no <c>HEAD</c> to
    /// restore from, so each path is removed from the index instead and left in
    /// the working tree as untracked — the same end state.
    /// </summary>
    public async Task<GitWriteResult> UnstageAsync(string workingDirectory, IReadOnlyList<string> paths, CancellationToken cancellationToken)
    {
        ValidatePaths(workingDirectory, paths);
        // Restore needs HEAD as its source, so in an unborn repository it would fail; rm --cached
        // drops the entries instead, and --force lets that happen even when the index and working
        // tree both differ from each other.
        string[] arguments = await GitHeadProbe.IsUnbornAsync(_runner, workingDirectory, cancellationToken).ConfigureAwait(false)
            ? ["--literal-pathspecs", "rm", "--cached", "--force", "--quiet", "-r", "--", .. paths]
            : ["--literal-pathspecs", "restore", "--staged", "--", .. paths];
        return await RunAsync("unstage", workingDirectory, arguments, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Throws away working-tree changes for the chosen paths. Tracked paths are
    /// restored from the index with <c>git restore --worktree</c>; untracked
    /// paths are then removed with <c>git clean --force --quiet</c>, where
    /// <c>--quiet</c> keeps the removals from being reported on stdout. The two
    /// steps run in that order, and a failed restore leaves the untracked paths
    /// untouched. Either list may be empty; an empty list skips its step.
    /// </summary>
    public async Task<GitWriteResult> DiscardAsync(
        string workingDirectory,
        IReadOnlyList<string> tracked,
        IReadOnlyList<string> untracked,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(workingDirectory);
        ArgumentNullException.ThrowIfNull(tracked);
        ArgumentNullException.ThrowIfNull(untracked);
        // An empty tracked list is allowed here and skips the restore, unlike the public stage and
        // unstage methods, whose ValidatePaths call rejects an empty list.
        if (tracked.Count > 0)
        {
            ValidatePaths(workingDirectory, tracked);
            GitWriteResult result = await RunAsync(
                "discard",
                workingDirectory,
                ["--literal-pathspecs", "restore", "--worktree", "--", .. tracked],
                cancellationToken).ConfigureAwait(false);
            // Stopping here means a failed restore never goes on to delete untracked files, so a
            // partial discard cannot remove more than the caller saw succeed.
            if (!result.Succeeded)
            {
                return result;
            }
        }

        if (untracked.Count == 0)
        {
            // Nothing was left to run, so this reports success; if only tracked paths were given,
            // their restore already succeeded to reach this point.
            return new GitWriteResult { Succeeded = true, ExitCode = 0 };
        }

        ValidatePaths(workingDirectory, untracked);
        return await RunAsync(
            "delete untracked",
            workingDirectory,
            ["--literal-pathspecs", "clean", "--force", "--quiet", "--", .. untracked],
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Resolves a conflicted path by taking one side wholesale — every hunk at
    /// once: <c>git checkout --ours|--theirs</c> writes that side over the
    /// working tree, then the path is staged, which clears its unmerged index
    /// stages exactly as after a hand edit. If the checkout fails its result is
    /// returned and the path is not staged; the checkout's own output is not
    /// interpreted.
    /// </summary>
    public async Task<GitWriteResult> TakeSideAsync(string workingDirectory, string path, bool ours, CancellationToken cancellationToken)
    {
        ValidatePaths(workingDirectory, [path]);
        GitWriteResult checkout = await RunAsync(
            ours ? "take ours" : "take theirs",
            workingDirectory,
            ["--literal-pathspecs", "checkout", ours ? "--ours" : "--theirs", "--", path],
            cancellationToken).ConfigureAwait(false);
        // Staging only after a successful checkout keeps a conflicted path unmerged when its side
        // could not be written, instead of marking it resolved with unchanged content.
        return !checkout.Succeeded ? checkout : await StageAsync(workingDirectory, [path], cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Unstages everything the index holds: <c>git restore --staged .</c> — or,
    /// in an unborn repository where restore has no <c>HEAD</c> to reset
    /// against, <c>git rm --cached --force -r --ignore-unmatch -- .</c>, which
    /// drops every entry from the index — both leaving the working tree
    /// untouched.
    /// </summary>
    public async Task<GitWriteResult> UnstageAllAsync(string workingDirectory, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(workingDirectory);
        // The unborn form adds -r and --ignore-unmatch because "." covers the whole tree, and an
        // empty index would otherwise make rm fail with nothing matched.
        string[] arguments = await GitHeadProbe.IsUnbornAsync(_runner, workingDirectory, cancellationToken).ConfigureAwait(false)
            ? ["rm", "--cached", "--force", "--quiet", "-r", "--ignore-unmatch", "--", "."]
            : ["restore", "--staged", "--", "."];
        return await RunAsync("unstage all", workingDirectory, arguments, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Commits the staged index: unless amending, first probes <c>git diff
    /// --cached --quiet</c> and returns <see cref="GitCommitStatus.NothingToCommit"/>
    /// when the index matches <c>HEAD</c>. Otherwise runs <c>git commit
    /// --message &lt;message&gt;</c> — plus <c>--amend</c> when requested —
    /// under a bounded <see cref="_commitTimeout"/>: a commit can stall at a hook
    /// or credential prompt, and the timeout kills it. On success the new
    /// <c>HEAD</c> is resolved and reported.
    /// </summary>
    public async Task<GitCommitResult> CommitAsync(string workingDirectory, string message, CancellationToken cancellationToken, bool amend = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(workingDirectory);
        ArgumentNullException.ThrowIfNull(message);
        if (string.IsNullOrWhiteSpace(message))
        {
            return new GitCommitResult { Status = GitCommitStatus.EmptyMessage };
        }

        // The probe runs even when amending, but then its result is ignored, because an amend may
        // legitimately change only the message.
        GitResult diff = await _runner.RunAsync(
            new GitCommand { Arguments = ["diff", "--cached", "--quiet"], WorkingDirectory = workingDirectory },
            cancellationToken).ConfigureAwait(false);
        // diff --quiet exits 0 when the index matches HEAD and 1 when it differs, so success here
        // means there is nothing to commit.
        if (!amend && diff.Succeeded)
        {
            LogNothingToCommit(workingDirectory);
            return new GitCommitResult { Status = GitCommitStatus.NothingToCommit };
        }

        // Any exit code other than 1, or a timeout, means the probe itself failed, for example
        // outside a repository, so this is reported as a failure rather than taken as "changes
        // exist".
        if (!amend && (diff.ExitCode != 1 || diff.TimedOut))
        {
            LogCommitFailed(workingDirectory, diff.ExitCode, diff.StandardError);
            return new GitCommitResult
            {
                Status = GitCommitStatus.Failed,
                ExitCode = diff.ExitCode,
                StandardError = diff.StandardError,
            };
        }

        GitResult result = await RunCommitAsync(workingDirectory, message, amend, cancellationToken).ConfigureAwait(false);
        if (!result.Succeeded)
        {
            LogCommitFailed(workingDirectory, result.ExitCode, result.StandardError);
            return new GitCommitResult
            {
                Status = GitCommitStatus.Failed,
                ExitCode = result.ExitCode,
                StandardError = result.StandardError,
            };
        }

        // The new HEAD. Best-effort: a commit that lands but then fails to
        // resolve still reports success, just without an Oid to highlight.
        GitResult head = await _runner.RunAsync(
            new GitCommand { Arguments = ["rev-parse", "HEAD"], WorkingDirectory = workingDirectory, IsBackgroundRead = true },
            cancellationToken).ConfigureAwait(false);
        // Trim drops the trailing newline rev-parse prints after the hash.
        string? oid = head.Succeeded ? head.StandardOutputText.Trim() : null;
        LogCommitted(workingDirectory, oid, result.Elapsed.TotalMilliseconds);
        return new GitCommitResult { Status = GitCommitStatus.Committed, Oid = oid };
    }

    private async Task<GitResult> RunCommitAsync(string workingDirectory, string message, bool amend, CancellationToken cancellationToken)
    {
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeout.CancelAfter(_commitTimeout);
        GitCommand command = new()
        {
            Arguments = ["commit", .. amend ? new[] { "--amend" } : [], "--message", message],
            WorkingDirectory = workingDirectory,
            KillOnCancellation = true,
            OnProcessCreated = process => timeout.Token.Register(process.Kill),
        };
        try
        {
            return await _runner.RunAsync(command, timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested &&
                                                            timeout.IsCancellationRequested)
        {
            LogCommitTimedOut(exception, workingDirectory);
            throw new GitTimeoutException(
                $"git commit in '{workingDirectory}' timed out after {_commitTimeout.TotalSeconds:0.#} seconds and was killed", exception);
        }
    }

    private async Task<GitWriteResult> RunAsync(
        string operation, string workingDirectory, string[] arguments, CancellationToken cancellationToken)
    {
        GitResult result = await _runner.RunAsync(
            new GitCommand { Arguments = arguments, WorkingDirectory = workingDirectory },
            cancellationToken).ConfigureAwait(false);
        if (result.Succeeded)
        {
            LogIndexChanged(operation, workingDirectory, result.Elapsed.TotalMilliseconds);
        }
        else
        {
            LogIndexChangeFailed(operation, workingDirectory, result.ExitCode, result.TimedOut, result.StandardError);
        }

        // Callers get the exit code and stderr but no output, because index writes have nothing to
        // return beyond success.
        return new GitWriteResult
        {
            Succeeded = result.Succeeded,
            ExitCode = result.ExitCode,
            StandardError = result.StandardError,
        };
    }

    private static void ValidatePaths(string workingDirectory, IReadOnlyList<string> paths)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(workingDirectory);
        ArgumentNullException.ThrowIfNull(paths);
        // An empty list would leave nothing after "--"; git would then act on nothing or error
        // depending on the subcommand, so an empty list is rejected outright.
        if (paths.Count == 0)
        {
            throw new ArgumentException("At least one path is required.", nameof(paths));
        }
    }

    // Generated [LoggerMessage] wrappers — Debug for routine outcomes,
    // Information for commits, Warning for failures and the commit kill.
    [LoggerMessage(EventId = 1700, EventName = "Git.IndexChanged", Level = LogLevel.Debug, Message = "git {Operation} in {WorkingDirectory} done in {ElapsedMs} ms")]
    private partial void LogIndexChanged(string operation, string workingDirectory, double elapsedMs);

    [LoggerMessage(EventId = 1701, EventName = "Git.IndexChangeFailed", Level = LogLevel.Warning, Message = "git {Operation} in {WorkingDirectory} failed (exit code {ExitCode}, timed out {TimedOut}): {StandardError}")]
    private partial void LogIndexChangeFailed(string operation, string workingDirectory, int exitCode, bool timedOut, string standardError);

    [LoggerMessage(EventId = 1710, EventName = "Git.Committed", Level = LogLevel.Information, Message = "Committed {Oid} in {WorkingDirectory} ({ElapsedMs} ms)")]
    private partial void LogCommitted(string workingDirectory, string? oid, double elapsedMs);

    [LoggerMessage(EventId = 1711, EventName = "Git.NothingToCommit", Level = LogLevel.Debug, Message = "Nothing to commit in {WorkingDirectory}")]
    private partial void LogNothingToCommit(string workingDirectory);

    [LoggerMessage(EventId = 1712, EventName = "Git.CommitFailed", Level = LogLevel.Warning, Message = "Commit in {WorkingDirectory} failed (exit code {ExitCode}): {StandardError}")]
    private partial void LogCommitFailed(string workingDirectory, int exitCode, string standardError);

    [LoggerMessage(EventId = 1713, EventName = "Git.CommitTimedOut", Level = LogLevel.Warning, Message = "Commit in {WorkingDirectory} timed out and was killed")]
    private partial void LogCommitTimedOut(Exception exception, string workingDirectory);
}
