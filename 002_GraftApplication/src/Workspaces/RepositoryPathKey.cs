namespace Graft.Application.Workspaces;

// The identity a repository location is filed under: trimmed, made absolute,
// trailing separators dropped except on a root, and compared without regard
// to case on Windows and macOS. The stored form keeps the caller's spelling.
public static class RepositoryPathKey
{
    public static StringComparer Comparer { get; } =
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? StringComparer.OrdinalIgnoreCase
            : StringComparer.Ordinal;

    public static string Normalize(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // Relative input resolves against the process's current directory.
        var full = Path.GetFullPath(path.Trim());
        var root = Path.GetPathRoot(full);
        // A root keeps its separator, so "/" stays as is while "/src/repo/" becomes "/src/repo".
        return full.Length > (root?.Length ?? 0)
            ? full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            : full;
    }

    public static bool Same(string left, string right) =>
        Comparer.Equals(Normalize(left), Normalize(right));
}
