using Graft.Core.Text;
using Microsoft.Extensions.Logging;

namespace Graft.Core.Git;

/// <summary>A Git tag, as reported by for-each-ref.</summary>
public sealed record GitTagInfo(
    string Name,
    bool IsAnnotated,
    string? TargetHash,
    string? Message,
    string? TaggerName,
    DateTimeOffset? TaggerDate);

/// <summary>
/// Creates, deletes, and publishes tags via the Git CLI. Tags only annotate
/// an already-resolvable commit, so they never alter history.
/// </summary>
public sealed partial class GitTagOperations
{
    private readonly GitProcessRunner _runner;
    private readonly ILogger<GitTagOperations> _logger;

    public GitTagOperations(GitProcessRunner runner, ILogger<GitTagOperations> logger)
    {
        ArgumentNullException.ThrowIfNull(runner);
        ArgumentNullException.ThrowIfNull(logger);

        _runner = runner;
        _logger = logger;
    }

    /// <summary>
    /// Tags a revision. With a message the tag is annotated (tagger name and
    /// date recorded); without one it is lightweight, a bare ref.
    ///
    /// Never overwrites an existing tag: AlreadyExists reports it.
    /// </summary>
    public async Task<GitOperationResult> CreateAsync(string repositoryPath, string name, string? revision, string? message, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);
        ArgumentNullException.ThrowIfNull(name);
        if (message is not null)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(message);
        }

        // The name is checked before any ref is built from it, so an option-like or malformed name
        // never reaches git as an argument.
        if (!await IsUsableNameAsync(repositoryPath, name, cancellationToken).ConfigureAwait(false))
        {
            return Finish("create", new GitOperationResult(GitOperationStatus.InvalidName, Texts.Get("Git.TagOperations.63")));
        }

        // The existence check runs before git tag, which is why an existing tag ends as
        // AlreadyExists rather than a failed command; a tag created between the check and the
        // command still fails in git.
        if (await GitRepositoryProbe.ExistsAsync(_runner, repositoryPath, $"refs/tags/{name}", cancellationToken).ConfigureAwait(false))
        {
            return Finish("create", new GitOperationResult(GitOperationStatus.AlreadyExists, Texts.Format("Git.TagOperations.64", name)));
        }

        // Resolved to a hash so the tag names the commit the user looked at,
        // whatever expression they typed.
        var target = await GitRepositoryProbe.ResolveCommitAsync(_runner, repositoryPath, revision ?? "HEAD", cancellationToken).ConfigureAwait(false);

        if (target is null)
        {
            // The text reports the revision as typed, or HEAD when none was given.
            return Finish("create", new GitOperationResult(GitOperationStatus.NotFound, Texts.Format("Git.BranchOperations.12", revision ?? "HEAD")));
        }

        // The target hash comes last, after the name, so the -m message is never taken as the
        // name.
        GitResult result = message is null
            ? await GitRepositoryProbe.RunAsync(_runner, repositoryPath, ["tag", name, target], cancellationToken, false).ConfigureAwait(false)
            : await GitRepositoryProbe.RunAsync(_runner, repositoryPath, ["tag", "-a", "-m", message, name, target], cancellationToken, false).ConfigureAwait(false);

        return Finish("create", result.Succeeded
            ? GitOperationResult.Success
            : new GitOperationResult(GitOperationStatus.Failed, Texts.Get("Git.TagOperations.65"), result.StandardError));
    }

    /// <summary>
    /// Deletes a tag. Never guessed: the caller must confirm. Deleting one
    /// that was already pushed does not remove it elsewhere.
    /// </summary>
    public async Task<GitOperationResult> DeleteAsync(string repositoryPath, string name, bool confirmed, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);
        ArgumentNullException.ThrowIfNull(name);

        // Confirmation is checked first, so an unconfirmed call returns NotAllowed without running
        // git at all.
        if (!confirmed)
        {
            return Finish("delete", new GitOperationResult(GitOperationStatus.NotAllowed, Texts.Get("Git.TagOperations.66")));
        }

        if (!await IsUsableNameAsync(repositoryPath, name, cancellationToken).ConfigureAwait(false))
        {
            return Finish("delete", new GitOperationResult(GitOperationStatus.InvalidName, Texts.Get("Git.TagOperations.63")));
        }

        if (!await GitRepositoryProbe.ExistsAsync(_runner, repositoryPath, $"refs/tags/{name}", cancellationToken).ConfigureAwait(false))
        {
            return Finish("delete", new GitOperationResult(GitOperationStatus.NotFound, Texts.Format("Git.TagOperations.67", name)));
        }

        var result = await GitRepositoryProbe.RunAsync(_runner, repositoryPath, ["tag", "-d", name], cancellationToken, false).ConfigureAwait(false);

        return Finish("delete", result.Succeeded
            ? GitOperationResult.Success
            : new GitOperationResult(GitOperationStatus.Failed, Texts.Get("Git.TagOperations.68"), result.StandardError));
    }

    /// <summary>
    /// Pushes a tag to a remote (the given one; otherwise origin when there
    /// is one, else the first). Publishing does not alter the local repository.
    /// </summary>
    public async Task<GitOperationResult> PushAsync(string repositoryPath, string name, string? remote, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);
        ArgumentNullException.ThrowIfNull(name);

        if (!await IsUsableNameAsync(repositoryPath, name, cancellationToken).ConfigureAwait(false))
        {
            return Finish("push", new GitOperationResult(GitOperationStatus.InvalidName, Texts.Get("Git.TagOperations.63")));
        }

        if (!await GitRepositoryProbe.ExistsAsync(_runner, repositoryPath, $"refs/tags/{name}", cancellationToken).ConfigureAwait(false))
        {
            return Finish("push", new GitOperationResult(GitOperationStatus.NotFound, Texts.Format("Git.TagOperations.67", name)));
        }

        // A full refspec on both sides pushes only this tag and names it the same on the remote,
        // with no ambiguity with a branch of that name.
        return await PushToRemoteAsync(repositoryPath, remote, [$"refs/tags/{name}:refs/tags/{name}"], cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Pushes every tag to a remote (the given one; otherwise origin when there is one, else the first).</summary>
    public Task<GitOperationResult> PushAllAsync(string repositoryPath, string? remote, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);

        return PushToRemoteAsync(repositoryPath, remote, ["--tags"], cancellationToken);
    }

    private async Task<GitOperationResult> PushToRemoteAsync(string repositoryPath, string? remote, string[] what, CancellationToken cancellationToken)
    {
        var remotes = await GitRepositoryProbe.ListRemotesAsync(_runner, repositoryPath, cancellationToken).ConfigureAwait(false);

        if (remotes.Count == 0)
        {
            // With no remotes, NoRemote is returned before any remote name is chosen.
            return Finish("push", new GitOperationResult(GitOperationStatus.NoRemote, Texts.Get("Git.BranchOperations.17")));
        }

        // A given remote is used as is and must be one of the listed remotes; otherwise origin is
        // preferred, and else the first listed remote.
        var target = remote ?? (remotes.Contains("origin") ? "origin" : remotes[0]);

        if (!remotes.Contains(target))
        {
            return Finish("push", new GitOperationResult(GitOperationStatus.NotFound, Texts.Format("Git.TagOperations.69", target)));
        }

        // No timeout, since a push can wait on the network or credentials for any time; only the
        // token stops it.
        var result = await _runner.RunAsync(
            new GitCommand { Arguments = ["push", target, .. what], WorkingDirectory = repositoryPath, Timeout = Timeout.InfiniteTimeSpan },
            cancellationToken).ConfigureAwait(false);

        return Finish("push", result.Succeeded
            ? GitOperationResult.Success
            : new GitOperationResult(GitOperationStatus.Failed, Texts.Get("Git.TagOperations.70"), result.StandardError));
    }

    /// <summary>
    /// Whether a tag name spells out a usable tag: refs/tags/{name} a valid
    /// ref name, which rules out option-like input.
    /// </summary>
    private async Task<bool> IsUsableNameAsync(string repositoryPath, string name, CancellationToken cancellationToken)
    {
        // A leading '-' is turned away here before git sees it; an empty name never asks git.
        var usable = name.Length > 0 && !name.StartsWith('-');

        if (usable)
        {
            usable = await GitRepositoryProbe.IsValidRefNameAsync(_runner, repositoryPath, $"refs/tags/{name}", cancellationToken).ConfigureAwait(false);
        }

        return usable;
    }

    private GitOperationResult Finish(string operation, GitOperationResult result)
    {
        // Every outcome, success included, is logged once here; null details are logged as an
        // empty string.
        LogOperation(operation, result.Status, result.Details ?? string.Empty);

        return result;
    }

    [LoggerMessage(EventId = 1912, EventName = "Git.TagOperation", Level = LogLevel.Debug, Message = "Tag {Operation}: {Status} {Details}")]
    private partial void LogOperation(string operation, GitOperationStatus status, string details);
}
