namespace Graft.Core.Git;

/// <summary>
/// One working tree of a repository, as reported by
/// <c>git worktree list --porcelain -z</c>.
/// </summary>
/// <param name="Path">The working tree path, as Git reports it.</param>
/// <param name="HeadCommit">The committed HEAD; null for a bare entry.</param>
/// <param name="Branch">The checked-out branch name; null when detached or bare.</param>
/// <param name="IsDetached">True when HEAD points at a commit rather than a branch.</param>
/// <param name="IsBare">True for a bare repository entry.</param>
/// <param name="IsLocked">True when the work tree is locked against pruning.</param>
/// <param name="LockReason">Why it is locked; empty when locked without a reason.</param>
/// <param name="IsPrunable">True when Git would remove the entry (its directory is gone).</param>
/// <param name="PrunableReason">Why it can be pruned.</param>
/// <param name="IsMain">True for the repository's main checkout.</param>
/// <param name="IsCurrent">True for the working tree the listing ran from.</param>
public sealed record GitWorktreeInfo(
    string Path,
    string? HeadCommit,
    string? Branch,
    bool IsDetached,
    bool IsBare,
    bool IsLocked,
    string? LockReason,
    bool IsPrunable,
    string? PrunableReason,
    bool IsMain,
    bool IsCurrent);
