/*
 * Exposes the open repository path, a change event, optional hosting, and asynchronous repository
 * closing.
 */
namespace Graft.Sdk;

public interface IGraftApp
{
    string? RepositoryPath { get; }

    event EventHandler? RepositoryChanged;

    IGraftHosting? Hosting { get; }

    Task<bool> CloseRepositoryAsync(string path, CancellationToken cancellationToken = default);
}
