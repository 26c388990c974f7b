namespace Graft.Core.Git;

/// <summary>
/// What to create for a new work tree.
/// <para>
/// Exactly one of three shapes is meaningful: a brand-new branch (<see cref="CreateBranch"/>),
/// an existing unchecked-out branch, or a detached <see cref="StartPoint">commit</see>. A
/// request with a <see cref="Branch"/> and <see cref="CreateBranch"/> false requires that the
/// branch already exists.
/// </para>
/// </summary>
/// <param name="Path">Where to create the work tree; resolved against the repository.</param>
/// <param name="Branch">The branch to base the work tree on; null for a detached work tree.</param>
/// <param name="CreateBranch">True for <c>-b</c>; <see cref="Branch"/> must then be a new name.</param>
/// <param name="StartPoint">Commit or revision to start a new branch from; the detached commit otherwise.</param>
public sealed record GitWorktreeAddRequest(
    string Path,
    string? Branch,
    bool CreateBranch,
    string? StartPoint)
{
    /// <summary>
    /// Requires the branch to exist and not be checked out in any work tree.
    /// </summary>
    public static GitWorktreeAddRequest ExistingBranch(string path, string branch)
        => new(path, branch, CreateBranch: false, StartPoint: null);

    /// <summary>
    /// With no start point, Git starts the new branch from the repository's current HEAD.
    /// </summary>
    public static GitWorktreeAddRequest NewBranch(string path, string branch, string? startPoint = null)
        => new(path, branch, CreateBranch: true, startPoint);

    /// <summary>
    /// A null commitish detaches at the repository's current HEAD.
    /// </summary>
    public static GitWorktreeAddRequest Detached(string path, string? commitish = null)
        => new(path, Branch: null, CreateBranch: false, commitish);
}
