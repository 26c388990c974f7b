/*
 * Holds a page of commits and a HasMore flag. Empty has no commits and HasMore set to false.
 */
namespace Graft.Core.Git;

public sealed record GitHistoryPage(IReadOnlyList<GitCommitInfo> Commits, bool HasMore)
{
    public static GitHistoryPage Empty { get; } = new(Array.Empty<GitCommitInfo>(), HasMore: false);
}
