namespace Graft.Gui.ViewModels;

/// <summary>
/// One repository on disk the journal found, for a place to open it from.
/// </summary>
public sealed class JournalRepositoryItem
{
    public JournalRepositoryItem(string? path, string name)
    {
        // The name is required even where the path is null, since it is what the row shows.
        ArgumentNullException.ThrowIfNull(name);

        this.Path = path;
        this.Name = name;
    }

    /// <summary>The working folder, or null where there is none on disk.</summary>
    public string? Path { get; }

    /// <summary>The folder's name, the part the eye reads.</summary>
    public string Name { get; }

    /// <summary>The folder, or empty where there is none.</summary>
    public string PathText => this.Path ?? string.Empty;

    /// <summary>A path's last folder name, falling back to the path itself.</summary>
    public static string NameOf(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        // Trailing separators are trimmed first, or "C:\repos\app\" would give an empty name; a
        // bare root like "/" trims to nothing and falls back to the path.
        var name = System.IO.Path.GetFileName(path.TrimEnd(
            System.IO.Path.DirectorySeparatorChar,
            System.IO.Path.AltDirectorySeparatorChar));
        return string.IsNullOrEmpty(name) ? path : name;
    }
}
