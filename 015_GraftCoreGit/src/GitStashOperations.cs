namespace Graft.Core.Git;

using System.Globalization;
using Graft.Core.Text;
using Microsoft.Extensions.Logging;

/// <summary>
/// One stash entry.
/// <para>
/// <c>Index</c> is the <c>N</c> of <c>stash@{N}</c> — the selector every later operation uses.
/// </para>
/// </summary>
public sealed record GitStashEntry(
    int Index,
    string Hash,
    string? Branch,
    string Message,
    DateTimeOffset Date,
    string? BaseHash = null)
{
    /// <summary>The ancestor the stash was built on: its second parent. <see langword="null"/> for an entry this version did not record.</summary>
    public string? BaseHash { get; init; } = BaseHash;

    /// <summary>The <c>stash@{N}</c> selector.</summary>
    public string Selector => "stash@{" + Index.ToString(CultureInfo.InvariantCulture) + "}";
}

/// <summary>One file changed by a stash entry.</summary>
/// <param name="File">The stashed change, expressed as a Graft file diff.</param>
/// <param name="IsUntracked">Whether the file was captured from the working tree rather than from the index/worktree pair.</param>
public sealed record GitStashFile(GitCommitFile File, bool IsUntracked);

/// <summary>
/// Stash push, pop, apply, and drop.
/// </summary>
public sealed partial class GitStashOperations
{
    private readonly GitProcessRunner _runner;
    private readonly ILogger<GitStashOperations> _logger;

    public GitStashOperations(GitProcessRunner runner, ILogger<GitStashOperations> logger)
    {
        ArgumentNullException.ThrowIfNull(runner);
        ArgumentNullException.ThrowIfNull(logger);
        _runner = runner;
        _logger = logger;
    }

    // --- Create / apply / drop ---

    /// <summary>Stashes the whole worktree, including untracked files.</summary>
    public Task<GitOperationResult> PushAsync(string repositoryPath, string message, CancellationToken cancellationToken)
        => PushAsync(repositoryPath, message, paths: null, includeUntracked: true, cancellationToken);

    /// <summary>
    /// Stashes the worktree, or only <paramref name="paths"/> when given.
    /// </summary>
    public async Task<GitOperationResult> PushAsync(string repositoryPath, string message, IReadOnlyList<string>? paths, bool includeUntracked, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(message);

        // Every path must pass the probe before anything runs, so one bad entry rejects the whole
        // push with InvalidPath and the stash is never touched.
        if (paths is not null && paths.Any(static p => !GitRepositoryProbe.IsPlainPath(p)))
        {
            return Finish("push", new GitOperationResult(
                GitOperationStatus.InvalidPath,
                Texts.Get("Git.StashOperations.53"),
                null));
        }

        // Comparing the stash tip afterwards catches every outcome at once, and asks no
        // question a concurrent stash could answer twice.
        var before = await ReadStashTipAsync(repositoryPath, cancellationToken).ConfigureAwait(false);

        // With explicit paths, --literal-pathspecs makes git take each path literally, so wildcard
        // characters in a file name match only that name. An empty list behaves like null and
        // stashes the whole worktree.
        List<string> arguments = paths is { Count: > 0 }
            ? ["--literal-pathspecs", "stash", "push"]
            : ["stash", "push"];

        if (includeUntracked)
        {
            // Without it, pushing a tree with otherwise-empty untracked content reports
            // "No local changes" and returns the work to the developer instead of stashing.
            arguments.Add("--include-untracked");
        }

        arguments.AddRange(["-m", message]);

        if (paths is { Count: > 0 })
        {
            arguments.Add("--");
            // Backslashes become forward slashes so Windows-style relative paths reach git in its
            // own separator form.
            arguments.AddRange(paths.Select(static p => p.Replace('\\', '/')));
        }

        var result = await _runner.RunAsync(new GitCommand
        {
            Arguments = arguments,
            WorkingDirectory = repositoryPath,
        }, cancellationToken).ConfigureAwait(false);

        if (!result.Succeeded)
        {
            return Finish("push", new GitOperationResult(
                GitOperationStatus.Failed,
                Texts.Get("Git.StashOperations.54"),
                result.StandardError));
        }

        var after = await ReadStashTipAsync(repositoryPath, cancellationToken).ConfigureAwait(false);
        // Success requires a new, readable tip that differs from the one read before. A successful
        // exit that leaves the tip unchanged (null before and after, or the same hash) reports
        // NoChanges.
        return Finish("push", after is not null && after != before
            ? GitOperationResult.Success
            : new GitOperationResult(GitOperationStatus.NoChanges, Texts.Get("Git.StashOperations.55"), null));
    }

    /// <summary>Applies stash <paramref name="index"/>, keeping the entry.</summary>
    public Task<GitApplyResult> ApplyAsync(string repositoryPath, int index, CancellationToken cancellationToken)
        => ReplayAsync(repositoryPath, index, verb: "apply", cancellationToken);

    /// <summary>Applies stash <paramref name="index"/> and drops it — but only when it applied completely.</summary>
    public Task<GitApplyResult> PopAsync(string repositoryPath, int index, CancellationToken cancellationToken)
        => ReplayAsync(repositoryPath, index, verb: "pop", cancellationToken);

    /// <summary>
    /// Drops stash <paramref name="index"/>. Destructive, so it asks <paramref name="confirmed"/>.
    /// <para>
    /// When <paramref name="expectedHash"/> is given the drop only proceeds if that stash
    /// still sits at <paramref name="index"/>: dropping renumbers every older entry down,
    /// so a callback that had to re-read first could hand a confirmed name to a different
    /// stash than the one that was displayed.
    /// </para>
    /// </summary>
    public async Task<GitOperationResult> DropAsync(string repositoryPath, int index, string? expectedHash, bool confirmed, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);
        // A negative index is a programming error and throws. An index past the last entry is not
        // checked here; it comes back as NotFound from the hash read below.
        ArgumentOutOfRangeException.ThrowIfNegative(index);

        // An unconfirmed drop returns NotAllowed before git is asked anything, so nothing is read
        // or changed.
        if (!confirmed)
        {
            return Finish("drop", new GitOperationResult(
                GitOperationStatus.NotAllowed,
                Texts.Get("Git.StashOperations.56"),
                null));
        }

        var selector = Selector(index);
        var current = await GitRepositoryProbe.ReadHashAsync(_runner, repositoryPath, selector, cancellationToken).ConfigureAwait(false);
        // The hash comparison ignores case, so an id typed or stored in upper case still matches
        // git's lower-case output. Without an expected hash, any existing entry at the index is
        // dropped.
        if (current is null
            || (expectedHash is not null && !string.Equals(current, expectedHash, StringComparison.OrdinalIgnoreCase)))
        {
            return Finish("drop", new GitOperationResult(
                GitOperationStatus.NotFound,
                Texts.Get("Git.StashOperations.57"),
                null));
        }

        // The selector passed here is the one just verified, but another process could still drop
        // or push between the read and this call.
        var result = await GitRepositoryProbe.RunAsync(_runner, repositoryPath, ["stash", "drop", "--quiet", selector], cancellationToken).ConfigureAwait(false);
        return Finish("drop", result.Succeeded
            ? GitOperationResult.Success
            : new GitOperationResult(GitOperationStatus.Failed, Texts.Get("Git.StashOperations.58"), result.StandardError));
    }

    /// <summary>
    /// Shared by apply and pop. The verb is passed straight to git, so pop's "drop only on clean
    /// apply" rule comes from git itself, not from this code.
    /// </summary>
    private async Task<GitApplyResult> ReplayAsync(string repositoryPath, int index, string verb, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);
        ArgumentOutOfRangeException.ThrowIfNegative(index);

        // Checking existence first lets a missing entry report NotFound instead of falling into
        // the conflict and local-change checks below.
        var selector = Selector(index);
        if (!await GitRepositoryProbe.ExistsAsync(_runner, repositoryPath, selector, cancellationToken).ConfigureAwait(false))
        {
            return FinishApply(verb, new GitApplyResult(GitApplyStatus.NotFound, Texts.Get("Git.StashOperations.59"), null, null, null));
        }

        // `--quiet` suppresses progress; without it git writes "Dropped stash@{0} (<sha>)"
        // on a successful pop and the parser reads that as an error.
        var result = await GitRepositoryProbe.RunAsync(_runner, repositoryPath, ["stash", verb, "--quiet", selector], cancellationToken).ConfigureAwait(false);
        if (result.Succeeded)
        {
            return FinishApply(verb, new GitApplyResult(GitApplyStatus.Done, null, null, null, null));
        }

        // Unmerged paths are read only after a failure. A non-empty list is the sign that git
        // began applying and stopped partway.
        var unmerged = await GitRepositoryProbe.ReadUnmergedPathsAsync(_runner, repositoryPath, cancellationToken).ConfigureAwait(false);
        if (unmerged.Count > 0)
        {
            // Git stops at the FIRST file it cannot fold in and leaves the rest untouched,
            // so this list is the files still waiting — not every file the stash touched.
            return FinishApply(verb, new GitApplyResult(GitApplyStatus.Conflicts, Texts.Get("Git.StashOperations.60"), result.StandardError, unmerged, null));
        }

        // Git refused without leaving conflict markers — almost always a dirty worktree.
        // Naming that keeps the developer from hunting for markers that are not there.
        return FinishApply(verb, await GitRepositoryProbe.HasTrackedChangesAsync(_runner, repositoryPath, cancellationToken).ConfigureAwait(false)
            ? new GitApplyResult(GitApplyStatus.BlockedByLocalChanges, Texts.Get("Git.StashOperations.61"), result.StandardError, null, null)
            : new GitApplyResult(GitApplyStatus.Failed, Texts.Get("Git.StashOperations.62"), result.StandardError, null, null));
    }

    // --- Runner ---

    private static string Selector(int index) => "stash@{" + index.ToString(CultureInfo.InvariantCulture) + "}";

    /// <summary><see langword="null"/> (rather than an error) for both "no stash" and any revision
    /// spelling the runner refuses — an unreadable tip simply compares unequal to a real one.</summary>
    private async Task<string?> ReadStashTipAsync(string repositoryPath, CancellationToken cancellationToken)
        => await GitRepositoryProbe.ReadHashAsync(_runner, repositoryPath, StashRef, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Every public result passes through here so each outcome is logged once at Debug level; null
    /// details are logged as empty text.
    /// </summary>
    private GitOperationResult Finish(string operation, GitOperationResult result)
    {
        LogOperation(operation, result.Status, result.Details ?? string.Empty);
        return result;
    }

    private GitApplyResult FinishApply(string operation, GitApplyResult result)
    {
        LogApply(operation, result.Status, result.Details ?? string.Empty);
        return result;
    }

    [LoggerMessage(EventId = 1790, EventName = "Git.StashOperation", Level = LogLevel.Debug, Message = "Stash {Operation}: {Status} {Details}")]
    private partial void LogOperation(string operation, GitOperationStatus status, string details);

    [LoggerMessage(EventId = 1791, EventName = "Git.StashApply", Level = LogLevel.Debug, Message = "Stash {Operation}: {Status} {Details}")]
    private partial void LogApply(string operation, GitApplyStatus status, string details);

    private const string StashRef = "refs/stash";
}
