using Graft.Core.Git;

namespace Graft.Gui.Launch;

/// <summary>
/// A file named on the command line, resolved against the repository work tree: the path is kept
/// relative to the root, <c>/</c>-separated, and only a path inside the tree is accepted. Plain path
/// arithmetic against the link-resolved root: a missing file is still a valid path.
/// </summary>
public static class RepositoryFilePath
{
    /// <param name="workTreeRoot">the opened repository's work tree</param>
    /// <param name="file">the file: relative to the work tree root, or a path inside it</param>
    /// <returns>the path relative to the work tree, <c>/</c>-separated; <see langword="null"/> when <paramref name="file"/> points outside the tree or is the root itself</returns>
    /// <exception cref="ArgumentException">Raised when <paramref name="workTreeRoot">workTreeRoot</paramref> or
    /// <paramref name="file">file</paramref> is <see langword="null"/>, empty, or whitespace.</exception>
    public static string? Resolve(string workTreeRoot, string file)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(workTreeRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(file);
        string relative;
        try
        {
            // Only the parent directory's links are resolved, so a file that doesn't exist yet
            // still gives a path.
            var full = CanonicalPath.ResolveDirectoryOf(Path.GetFullPath(file, workTreeRoot));
            // The root is link-resolved as well, so a root reached through a symbolic link still
            // contains its own files.
            relative = Path.GetRelativePath(CanonicalPath.Resolve(workTreeRoot), full);
        }
        catch (ArgumentException)
        {
            return null;
        }
        // Backslashes are turned into "/" before the checks, so ".." prefixes are caught the same
        // way on every platform.
        var slashed = relative.Replace('\\', '/');
        // A rooted result means another drive, ".." or "../" means above the root, and "." is the
        // root itself; all give null.
        return Path.IsPathRooted(relative) || slashed == ".." || slashed.StartsWith("../", StringComparison.Ordinal) || slashed == "."
            ? null
            : slashed;
    }
}
