/*
 * Resets HEAD, detaches it at a commit and creates branches by running git through
 * GitRepositoryProbe with the shared GitProcessRunner. Each public method checks its arguments and
 * resolves the caller's revision to a commit id before running one foreground git command. Every
 * returned result passes through Finish, which logs it. Failed reset and checkout commands are
 * classified by ExplainFailureAsync, which looks for tracked changes.
 */
using Microsoft.Extensions.Logging;
namespace Graft.Core.Git;

public sealed partial class GitHeadOperations
{
    private readonly GitProcessRunner _runner;
    private readonly ILogger<GitHeadOperations> _logger;

    public GitHeadOperations(GitProcessRunner runner, ILogger<GitHeadOperations> logger)
    {
        ArgumentNullException.ThrowIfNull(runner);
        ArgumentNullException.ThrowIfNull(logger);
        _runner = runner;
        _logger = logger;
    }

    public async Task<GitOperationResult> ResetAsync(string repositoryPath, string revision, GitResetMode mode, bool confirmed, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);
        ArgumentNullException.ThrowIfNull(revision);
        // A hard reset discards working-tree changes, so without the caller's confirmation this
        // returns NotAllowed before any git command runs.
        if (mode == GitResetMode.Hard && !confirmed)
        {
            return Finish("reset", new GitOperationResult(GitOperationStatus.NotAllowed, Graft.Core.Text.Texts.Get("Git.HeadOperations.30")));
        }

        string? commit;
        // Resolving first turns a revision that cannot be resolved into NotFound rather than a git
        // error, and gives the later command a commit id.
        commit = await GitRepositoryProbe.ResolveCommitAsync(_runner, repositoryPath, revision, cancellationToken).ConfigureAwait(false);
        if (commit is null)
        {
            return Finish("reset", new GitOperationResult(GitOperationStatus.NotFound, Graft.Core.Text.Texts.Format("Git.BranchOperations.12", revision)));
        }

        // An undefined enum value, such as a cast integer, throws here instead of returning a
        // result, so it skips Finish and is not logged.
        var modeFlag = mode switch
        {
            GitResetMode.Soft => "--soft",
            GitResetMode.Mixed => "--mixed",
            GitResetMode.Keep => "--keep",
            GitResetMode.Hard => "--hard",
            _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, null),
        };
        // The trailing "--" ends the revision list with no paths after it, so git reads the commit
        // id as a revision and resets the whole tree.
        var result = await GitRepositoryProbe.RunAsync(_runner, repositoryPath, new[] { "reset", modeFlag, commit, "--" }, cancellationToken, background: false).ConfigureAwait(false);
        var outcome = result.Succeeded ? GitOperationResult.Success : await ExplainFailureAsync(repositoryPath, result, cancellationToken).ConfigureAwait(false);
        return Finish("reset", outcome);
    }

    /// <summary>Moves HEAD to a commit without naming a branch.</summary>
    public async Task<GitOperationResult> CheckoutCommitAsync(string repositoryPath, string revision, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);
        ArgumentNullException.ThrowIfNull(revision);
        string? commit = await GitRepositoryProbe.ResolveCommitAsync(_runner, repositoryPath, revision, cancellationToken).ConfigureAwait(false);
        if (commit is null)
        {
            return Finish("checkout", new GitOperationResult(GitOperationStatus.NotFound, Graft.Core.Text.Texts.Format("Git.BranchOperations.12", revision)));
        }

        // The switch gets the resolved id, so a branch name given as the revision leaves HEAD
        // detached at that branch's commit, not on the branch.
        var result = await GitRepositoryProbe.RunAsync(_runner, repositoryPath, new[] { "switch", "--detach", commit }, cancellationToken, background: false).ConfigureAwait(false);
        var outcome = result.Succeeded ? GitOperationResult.Success : await ExplainFailureAsync(repositoryPath, result, cancellationToken).ConfigureAwait(false);
        return Finish("checkout", outcome);
    }

    public async Task<GitOperationResult> CreateBranchAtAsync(string repositoryPath, string name, string revision, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(revision);

        // Empty names and names starting with '-' are rejected before git is asked, because a
        // leading dash would reach git branch as an option. The probe then checks the full
        // refs/heads/ ref name.
        if (name.Length == 0 || name.StartsWith('-') ||
            !await GitRepositoryProbe.IsValidRefNameAsync(_runner, repositoryPath, "refs/heads/" + name, cancellationToken).ConfigureAwait(false))
        {
            return Finish("branch", new GitOperationResult(GitOperationStatus.InvalidName, Graft.Core.Text.Texts.Get("Git.BranchOperations.10")));
        }

        // The duplicate check runs before the revision is resolved, so an existing branch is
        // reported as AlreadyExists even when the revision is also wrong.
        if (await GitRepositoryProbe.ExistsAsync(_runner, repositoryPath, "refs/heads/" + name, cancellationToken).ConfigureAwait(false))
        {
            return Finish("branch", new GitOperationResult(GitOperationStatus.AlreadyExists, Graft.Core.Text.Texts.Format("Git.BranchOperations.11", name)));
        }

        var commit = await GitRepositoryProbe.ResolveCommitAsync(_runner, repositoryPath, revision, cancellationToken).ConfigureAwait(false);
        if (commit is null)
        {
            return Finish("branch", new GitOperationResult(GitOperationStatus.NotFound, Graft.Core.Text.Texts.Format("Git.BranchOperations.12", revision)));
        }

        var result = await GitRepositoryProbe.RunAsync(_runner, repositoryPath, new[] { "branch", name, commit }, cancellationToken, background: false).ConfigureAwait(false);
        // A failed branch command becomes plain Failed with git's standard error. The
        // local-changes check used for reset and checkout is not applied here.
        return Finish("branch", result.Succeeded ? GitOperationResult.Success
            : new GitOperationResult(GitOperationStatus.Failed, Graft.Core.Text.Texts.Get("Git.HeadOperations.31"), result.StandardError));
    }

    /// <summary>
    /// Runs only after a command has failed. If tracked changes exist at that moment, the result is
    /// BlockedByLocalChanges, otherwise Failed, and both keep git's standard error. The error text
    /// is not read, so any failure while tracked changes are present counts as blocked.
    /// </summary>
    private async Task<GitOperationResult> ExplainFailureAsync(string repositoryPath, GitResult result, CancellationToken cancellationToken)
    {
        var blocked = await GitRepositoryProbe.HasTrackedChangesAsync(_runner, repositoryPath, cancellationToken).ConfigureAwait(false);
        return blocked ? new GitOperationResult(GitOperationStatus.BlockedByLocalChanges,
                Graft.Core.Text.Texts.Get("Git.HeadOperations.32"), result.StandardError)
            : new GitOperationResult(GitOperationStatus.Failed,
                Graft.Core.Text.Texts.Get("Git.BranchOperations.20"), result.StandardError);
    }

    /// <summary>
    /// A null Details value is logged as an empty string.
    /// </summary>
    private GitOperationResult Finish(string operation, GitOperationResult result)
    {
        LogOperation(operation, result.Status, result.Details ?? string.Empty);
        return result;
    }

    /// <summary>
    /// Source-generated debug log entry with event id 1950, recording the operation name, its
    /// status and its details.
    /// </summary>
    [LoggerMessage(EventId = 1950, EventName = "Git.HeadOperation", Level = LogLevel.Debug, Message = "HEAD {Operation}: {Status} {Details}")]
    private partial void LogOperation(string operation, GitOperationStatus status, string details);
}
