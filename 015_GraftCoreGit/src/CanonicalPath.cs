namespace Graft.Core.Git;

/// <summary>
/// Paths on the host's own spelling: absolute, with every symbolic link along the way resolved
/// (macOS's <c>/var</c> is <c>/private/var</c>), so paths git reports and paths the user gave
/// compare equal when they name the same place.
/// </summary>
public static class CanonicalPath
{
    /// <summary>
    /// The absolute form of <paramref name="path"/> with the links of all its existing parts
    /// resolved; parts that do not exist are kept as written.
    /// </summary>
    public static string Resolve(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        var parent = Path.GetDirectoryName(full);
        if (parent is null)
        {
            // The root itself.
            return full;
        }

        return ResolveLink(Path.Combine(Resolve(parent), Path.GetFileName(full)));
    }

    /// <summary>
    /// Resolves only the folder <paramref name="path"/> is in and keeps its last part as written,
    /// so a file that does not exist yet, or is itself a link, still gets a path.
    /// </summary>
    public static string ResolveDirectoryOf(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        var parent = Path.GetDirectoryName(full);
        return parent is null ? full : Path.Combine(Resolve(parent), Path.GetFileName(full));
    }

    /// <summary>Whether both paths name the same place once resolved; case-blind where the platform's file system is.</summary>
    public static bool Same(string a, string b) => string.Equals(
        Resolve(a),
        Resolve(b),
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    private static string ResolveLink(string path)
    {
        try
        {
            FileSystemInfo info = Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path);
            if (info.Exists && info.LinkTarget is not null && info.ResolveLinkTarget(returnFinalTarget: true) is { } target)
            {
                // The target's own folders may be links as well.
                return Resolve(target.FullName);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A link loop or an unreadable link is kept as written.
        }

        return path;
    }
}
