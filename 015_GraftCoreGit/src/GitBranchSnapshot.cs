namespace Graft.Core.Git;

/// <summary>
/// The branches of a repository, local and remote, with the remote-tracking relations and the names of
/// the current branch and of the remote default branch; immutable
/// </summary>
public sealed record GitBranchSnapshot(
    IReadOnlyList<GitBranchInfo> Branches,
    string? CurrentBranch)
{
    /// <summary>The snapshot of no branches</summary>
    public static GitBranchSnapshot Empty { get; } = new([], null);

    /// <summary>
    /// The short names of the repository's tags; kept apart from <see cref="Branches"/>, because a tag
    /// is not a branch and is not in its list
    /// </summary>
    public IReadOnlyList<string> Tags { get; init; } = [];

    /// <summary>True when HEAD does not point to any branch</summary>
    public bool IsDetached => CurrentBranch is null;

    /// <summary>
    /// The current branch, or <see langword="null"/> on a detached HEAD
    /// </summary>
    public GitBranchInfo? Current => Branches.FirstOrDefault(branch => branch.IsCurrent);
}
