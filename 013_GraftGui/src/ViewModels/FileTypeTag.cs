using System.IO;

namespace Graft.Gui.ViewModels;

/// <summary>
/// Short tag (up to three characters) shown next to a file. A host can replace it with
/// something smarter through <see cref="FormatTag"/>.
/// </summary>
public static class FileTypeTag
{
    /// <summary>
    /// Optional host callback: the tag of the format that handles this file, or `null`
    /// to fall back to the plain extension.
    /// </summary>
    public static Func<string, string>? FormatTag { get; set; }

    /// <summary>
    /// The tag shown next to the path: the handler's when there is one, the uppercase
    /// extension otherwise, a bullet when there is none either.
    /// </summary>
    public static string For(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        // An empty string from the callback counts as no answer, the same as null.
        string? named = FormatTag?.Invoke(path);
        if (named is { Length: > 0 })
        {
            return named;
        }

        string ext = Path.GetExtension(path).TrimStart('.').ToUpperInvariant();
        // Extensions are cut to three characters, so "file.json" gets "JSO"; a path with no
        // extension, or one ending in a dot, gets the bullet.
        return ext == "" ? "•" : ext.Length > 3 ? ext[..3] : ext;
    }

    /// <summary>Whether a format recognized the file — the tag is specific then.</summary>
    public static bool HasFormatTag(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        // Runs the host callback again instead of comparing For's result, since the extension tag
        // can never be told apart from a format tag.
        return FormatTag?.Invoke(path) is { Length: > 0 };
    }
}
