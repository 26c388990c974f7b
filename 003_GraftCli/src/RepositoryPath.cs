using Graft.Core.Git;

namespace Graft.Cli;

/// <summary>Paths as the user names them: given relative to their working directory, reported
/// relative to it.</summary>
internal static class RepositoryPath
{
    /// <summary>The path relative to the working tree root, with forward slashes, or null when it is
    /// the root itself or outside it. Both sides are resolved canonically first.</summary>
    public static string? TryRelativize(string workTreeRoot, string currentDirectory, string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(workTreeRoot);
        ArgumentException.ThrowIfNullOrEmpty(currentDirectory);
        ArgumentException.ThrowIfNullOrEmpty(path);

        // Relative paths resolve against the working directory, not the root.
        string absolute = CanonicalPath.ResolveDirectoryOf(Path.GetFullPath(path, currentDirectory));
        string relative = Path.GetRelativePath(CanonicalPath.Resolve(workTreeRoot), absolute);
        // "." is the root itself; a rooted result (such as another drive) or a leading ".."
        // segment means outside the tree, so null.
        if (relative == "." || Path.IsPathRooted(relative) || relative == ".."
            || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            return null;
        // Forward slashes match Git's path form on every platform.
        return relative.Replace('\\', '/');
    }

    /// <summary>The path relative to the user's working directory, with forward slashes.</summary>
    public static string ToDisplay(string workTreeRoot, string currentDirectory, string rootRelativePath)
    {
        ArgumentException.ThrowIfNullOrEmpty(workTreeRoot);
        ArgumentException.ThrowIfNullOrEmpty(currentDirectory);
        ArgumentNullException.ThrowIfNull(rootRelativePath);
        // A relative path is joined to the root, so an empty path yields the root directory.
        string absolute = Path.GetFullPath(rootRelativePath, workTreeRoot);
        // Paths above the working directory come out as "../...".
        return Path.GetRelativePath(currentDirectory, absolute).Replace('\\', '/');
    }
}
