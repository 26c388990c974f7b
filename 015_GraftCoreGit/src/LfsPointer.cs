using System.Globalization;
using System.Text;

namespace Graft.Core.Git;

/// <summary>
/// A Git LFS pointer: the small text object LFS writes in place of a large file's real content (oid and
/// size). <see cref="TryParse" /> recognizes the pointer a file carries
/// so the host can resolve its real content from the LFS cache — Git LFS only smudges files in a work tree
/// on checkout, so file system bytes are the pointer until <c>git lfs pull</c>/<c>smudge</c> has run.
/// </summary>
public sealed record LfsPointer(string Oid, long Size)
{
    /// <summary>
    /// A pointer is a text file below this size; anything at or above this is checked no further.
    /// </summary>
    public const int MaxPointerSize = 1024;

    private static ReadOnlySpan<byte> Signature => "version https://git-lfs.github.com/spec/v1\n"u8;

    /// <summary>
    /// Parses <paramref name="content" /> as an LFS pointer.
    /// </summary>
    /// <param name="content">A file's bytes (a work tree file or an object's content).</param>
    /// <returns>The pointer; <c>null</c> when it is not a pointer.</returns>
    public static LfsPointer? TryParse(ReadOnlySpan<byte> content)
    {
        // Anything of 1024 bytes or more, or not opening with the spec line, is rejected before
        // any decoding.
        if (content.Length >= MaxPointerSize || !content.StartsWith(Signature))
        {
            return null;
        }

        string? oid = null;
        long? size = null;

        // Lines are scanned in any order; a repeated key keeps its last value.
        foreach (var line in Encoding.UTF8.GetString(content).Split('\n'))
        {
            if (line.StartsWith("oid sha256:", StringComparison.Ordinal))
            {
                oid = line["oid sha256:".Length..].Trim();
            }
            else if (line.StartsWith("size ", StringComparison.Ordinal) &&
                     long.TryParse(
                         line["size ".Length..].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var parsed))
            {
                size = parsed;
            }
        }

        // A lowercase 64-hex oid and a size: everything else is no pointer to this host.
        return oid is { Length: 64 } && oid.All(char.IsAsciiHexDigitLower) && size is { } definedSize
            ? new LfsPointer(oid, definedSize)
            : null;
    }
}
