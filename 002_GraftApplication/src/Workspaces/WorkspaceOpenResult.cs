using Graft.Core.Git;

namespace Graft.Application.Workspaces;

/// <summary>
/// Outcome of opening a repository in a workspace: a status, the opened
/// repository on success, and a detail message on failure.
/// </summary>
/// <param name="Status">The outcome category.</param>
/// <param name="Repository">Non-null on success.</param>
/// <param name="Error">Human-readable detail on failure.</param>
public sealed record WorkspaceOpenResult(
    WorkspaceOpenStatus Status,
    WorkspaceRepository? Repository,
    string? Error)
{
    /// <summary>True when a repository was opened.</summary>
    public bool IsOpen => Repository is not null;
}

/// <summary>
/// One repository opened in a workspace: its working-tree path, an explicit
/// location (repository or linked worktree) and an optional bound session.
/// </summary>
public sealed class WorkspaceRepository
{
    /// <summary>
    /// Internal construction keeps callers outside this assembly from building a repository that
    /// was never actually opened.
    /// </summary>
    internal WorkspaceRepository(
        string path,
        RepositoryLocation location,
        Repositories.RepositorySession? session)
    {
        // Arguments are stored without null checks; Session may legitimately be null when the host
        // wired no session.
        Path = path;
        Location = location;
        Session = session;
    }

    /// <summary>Working-tree path of the opened repository (or linked worktree).</summary>
    public string Path { get; }

    /// <summary>What was opened: the repository, or one of its linked worktrees.</summary>
    public RepositoryLocation Location { get; }

    /// <summary>Session bound to the opened repository, or <c>null</c> when none was wired at the host.</summary>
    public Repositories.RepositorySession? Session { get; }
}

/// <summary>Argument bag carried when a workspace's open repository changes.</summary>
public sealed class WorkspaceRepositoryEventArgs(WorkspaceRepository repository) : EventArgs
{

    /// <summary>The newly opened repository, or <c>null</c> when the open was closed.</summary>
    public WorkspaceRepository? Repository { get; } = repository;
}
