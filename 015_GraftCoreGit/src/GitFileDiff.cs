/*
 * A file's diff as a kind plus hunks. Shared instances cover binary and too-large files with no
 * hunks, Unchanged is a Text diff with zero hunks, and FromPatch encodes the patch text as UTF-8
 * bytes and hands them to GitDiffParser.
 */
using System.Text;

namespace Graft.Core.Git;

public sealed record GitFileDiff(GitFileDiffKind Kind, IReadOnlyList<GitDiffHunk> Hunks)
{
    public static GitFileDiff Binary { get; } =
        new(GitFileDiffKind.Binary, Array.Empty<GitDiffHunk>());

    public static GitFileDiff TooLarge { get; } =
        new(GitFileDiffKind.TooLarge, Array.Empty<GitDiffHunk>());

    public static GitFileDiff Unchanged { get; } =
        new(GitFileDiffKind.Text, Array.Empty<GitDiffHunk>());

    public static GitFileDiff FromPatch(string patch)
    {
        ArgumentNullException.ThrowIfNull(patch);
        return GitDiffParser.Parse(Encoding.UTF8.GetBytes(patch));
    }
}
