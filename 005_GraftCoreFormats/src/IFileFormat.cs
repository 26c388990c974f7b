using Graft.Core.Diff;

namespace Graft.Core.Formats;

/// <summary>
/// A format the app knows how to recognise and (once it can) open. Adding a format is meant to be a matter of
/// one more implementation plus one registration — never "find everywhere the current format was hard-coded".
/// </summary>
public interface IFileFormat
{
    /// <summary>A stable identifier, for settings and diagnostics.</summary>
    string Id { get; }

    /// <summary>Human-readable name for the UI.</summary>
    string DisplayName { get; }

    /// <summary>
    /// The file extensions this format owns, lower-case and including the leading dot (e.g. ".sbs").
    /// </summary>
    IReadOnlyList<string> Extensions { get; }

    /// <summary>
    /// The property families this format claims.
    /// </summary>
    PropertyCategories Categories { get; }

    /// <summary>
    /// The format's own vocabulary for a diff. The default is the generic terms (<see cref="DiffTerms.Generic"/>).
    /// </summary>
    DiffTerms Terms => DiffTerms.Generic;

    /// <summary>
    /// A tag this format gives files with the given extension, or <c>null</c> when it has none.
    /// The default has none.
    /// </summary>
    string? FileTag(string extension) => null;

    /// <summary>Parse raw bytes into an <see cref="Graft.Core.Model.AssetPackage"/>. <paramref name="path"/> is a label only:
    /// the format must not assume the file exists on disk, because drag-and-drop delivers bytes with no backing path.
    /// The caller supplies the bytes and owns their lifetime.</summary>
    Task<FormatParseResult> ParseAsync(ReadOnlyMemory<byte> content, string path, CancellationToken cancellationToken);
}
