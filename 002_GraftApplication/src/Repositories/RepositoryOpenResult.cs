namespace Graft.Application.Repositories;

using Graft.Core.Git;

/// <summary>The outcome of asking for a folder to be opened as a repository.</summary>
public sealed record RepositoryOpenResult(
    string Path,
    RepositoryLocation? Location,
    string? Error)
{
    /// <summary>
    /// Opened is decided by Location alone; Error is only meaningful when Location is null.
    /// </summary>
    public bool IsOpened => Location is not null;

    public static RepositoryOpenResult Opened(string path, RepositoryLocation location)
        => new(path, location, Error: null);

    public static RepositoryOpenResult Failed(string path, string error)
        => new(path, Location: null, error);
}
