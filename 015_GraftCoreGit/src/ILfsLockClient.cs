namespace Graft.Core.Git;

//Lists, takes and releases Git LFS file locks for a repository.
public interface ILfsLockClient
{
    /// <summary>
    /// Lists the locks the remote reports for the repository.
    /// </summary>
    Task<LockListResult> ListAsync(string repositoryPath, CancellationToken cancellationToken);

    /// <summary>
    /// Takes a lock on one path, given relative to the repository root.
    /// </summary>
    Task<LockActionResult> LockAsync(string repositoryPath, string relativePath, CancellationToken cancellationToken);

    /// <summary>
    /// Releases a lock; force asks to release it even when someone else holds it.
    /// </summary>
    Task<LockActionResult> UnlockAsync(string repositoryPath, string relativePath, bool force, CancellationToken cancellationToken);
}
