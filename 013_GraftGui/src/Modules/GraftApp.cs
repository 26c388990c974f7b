using Graft.Sdk;

namespace Graft.Gui.Modules;

/// <summary>
/// Gui's <see cref="IGraftApp"/>: the repository the modules are currently
/// working inside.
/// </summary>
public sealed class GraftApp : IGraftApp
{
    public string? RepositoryPath { get; private set; }

    public event EventHandler? RepositoryChanged;

    /// <summary>
    /// Assigned by the shell once the repository service exists, since the host
    /// is built before the services that can back it - see
    /// <see cref="Program.ConfigureServices"/>.
    /// </summary>
    public IGraftHosting? Hosting { get; set; }

    /// <summary>
    /// Assigned by the shell: the confirm-then-close that asking a projection
    /// to forget a repository has to go through, since the shell owns both
    /// the confirmation and the session.
    /// </summary>
    public Func<string?, CancellationToken, Task<bool>>? CloseRepository { get; set; }

    /// <inheritdoc/>
    public Task<bool> CloseRepositoryAsync(string? path, CancellationToken cancellationToken) =>
        CloseRepository?.Invoke(path, cancellationToken) ?? Task.FromResult(false);

    /// <summary>
    /// Called by the shell when the session changes. The same path twice is
    /// not reported again.
    /// </summary>
    public void SetRepository(string? path)
    {
        // Ordinal comparison, so paths that differ only in letter case count as a change and are
        // reported.
        if (string.Equals(RepositoryPath, path, StringComparison.Ordinal))
        {
            return;
        }

        RepositoryPath = path;

        RepositoryChanged?.Invoke(this, EventArgs.Empty);
    }
}
