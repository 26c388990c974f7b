namespace Graft.Application.Repositories;

/// <summary>Opens a repository without presenting anything.</summary>
public interface IRepositoryOpener
{
    /// <summary>
    /// Opens the repository found at path; whether it succeeded is reported in the result.
    /// </summary>
    Task<RepositoryOpenResult> OpenAsync(string path, CancellationToken cancellationToken);
}
