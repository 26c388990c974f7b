/*
 * Outcome of opening a repository: a status, plus an optional location, Git version and message.
 */
namespace Graft.Core.Git;

public sealed record RepositoryOpenResult(
    RepositoryOpenStatus Status,
    RepositoryLocation? Location,
    GitVersion? GitVersion,
    string? Message)
{
    /// <summary>
    /// Depends on Status alone; the nullable fields are not checked.
    /// </summary>
    public bool IsOpened => Status == RepositoryOpenStatus.Opened;
}
