using System;
using System.Threading;
using System.Threading.Tasks;
using Graft.Sdk;

namespace Graft.Application.Modules;

/// <summary>
/// A no-target <see cref="IGraftApp"/> for module hosts that don't act on a repository of their
/// own. Singleton because it holds no state.
/// </summary>
internal sealed class DetachedApp : IGraftApp
{
    /// <summary>
    /// One shared instance serves every detached host; it holds no state to keep apart.
    /// </summary>
    public static DetachedApp Instance { get; } = new();
    public string? RepositoryPath => null;
    public IGraftHosting? Hosting => null;

    // A detached app doesn't track any repository of its own, so there's nothing to close.
    public Task<bool> CloseRepositoryAsync(string path, CancellationToken cancellationToken)
        => Task.FromResult(false);

    /// <summary>
    /// Empty accessors: handlers are discarded and the event never fires, since there is no
    /// repository to change.
    /// </summary>
    public event EventHandler RepositoryChanged { add { } remove { } }
}
