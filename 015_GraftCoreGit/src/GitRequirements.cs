namespace Graft.Core.Git;

/// <summary>
/// The git features Graft depends on, and the oldest git version each one appeared in.
/// </summary>
public static class GitRequirements
{
    /// <summary>
    /// Each entry names a feature and the first git release that has it; the minimum version is
    /// derived from this list, so adding a feature here may raise it.
    /// </summary>
    public static IReadOnlyList<Feature> Features { get; } =
    [
        new("log --format=%aI (strict ISO 8601 author date)", new GitVersion(2, 2, 0)),
        new("log --no-show-signature", new GitVersion(2, 10, 0)),
        new("status --porcelain=v2 --branch", new GitVersion(2, 11, 0)),
        new("rev-parse --absolute-git-dir", new GitVersion(2, 13, 0)),
        new("rev-parse --git-common-dir (relative to the working directory)", new GitVersion(2, 13, 0)),
        new("--no-optional-locks, GIT_OPTIONAL_LOCKS", new GitVersion(2, 15, 0)),
        new("worktree list --porcelain -z", new GitVersion(2, 36, 0)),
    ];

    /// <summary>The highest requirement — a working <c>git worktree</c> (2.36, April 2022).</summary>
    public static GitVersion MinimumVersion { get; } = Features.Max(f => f.Since);

    /// <summary>
    /// Since is compared through Max, so GitVersion must be ordered for MinimumVersion to work.
    /// </summary>
    public sealed record Feature(string Name, GitVersion Since);
}
