/*
 * Adapts Core.Git's repository opener to IRepositoryOpener: a successful open that reports a
 * location becomes an Opened result, and anything else becomes a Failed result with a reason.
 */
using Graft.Core.Git;

namespace Graft.Application.Repositories;

/// <summary>Opens repositories through Core.Git's <see cref="GitRepositoryOpener"/>, in the programs' terms.</summary>
public sealed class GitRepositoryOpenService(GitRepositoryOpener opener) : IRepositoryOpener
{
    public async Task<RepositoryOpenResult> OpenAsync(string path, CancellationToken cancellationToken)
    {
        var opened = await opener.OpenAsync(path, cancellationToken).ConfigureAwait(false);
        // When the opener gives no message, the failure text falls back to the status name.
        return opened is { IsOpened: true, Location: { } location }
            ? RepositoryOpenResult.Opened(path, location)
            : RepositoryOpenResult.Failed(path, opened.Message ?? opened.Status.ToString());
    }
}
