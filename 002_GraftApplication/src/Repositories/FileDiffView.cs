using Graft.Application.Assets;
using Graft.Core.Git;

namespace Graft.Application.Repositories;

/// <summary>
/// What kind of picture a diff has — what the file viewer must stand up to show it.
/// </summary>
public enum FileDiffViewKind
{
    /// <summary>Both sides read as text; shown as hunks.</summary>
    Text,

    /// <summary>A binary file; nothing beyond git's own note can be shown.</summary>
    Binary,

    /// <summary>A recognized asset format, compared by its structure.</summary>
    Asset,

    /// <summary>A Git LFS pointer rather than the file's content.</summary>
    Lfs,

    /// <summary>Too large for an ordinary line diff to be useful in the viewer.</summary>
    TooLarge,

    /// <summary>A conflicted file; the hunks carry conflict markers.</summary>
    Conflict,

    /// <summary>git itself failed to produce a diff.</summary>
    Failed,
}

/// <summary>Read access to file locks.</summary>
public interface ILockLookup
{
    /// <summary>Raised when any lock becomes known or is forgotten.</summary>
    event EventHandler Changed;
    /// <summary>
    /// Returns null when no lock is known for the path.
    /// </summary>
    LockInfo? Find(string relativePath);
}

/// <summary>What a file's diff is, as the viewers show it: text hunks, or an asset's structural diff.</summary>
public sealed record FileDiffView(
    FileDiffViewKind Kind,
    string? Message,
    IReadOnlyList<GitDiffHunk> Hunks,
    AssetDiffResult? Asset = null)
{
    /// <summary>The view of a diff git produced.</summary>
    public static FileDiffView FromText(GitFileDiff diff) => new(
        diff.Kind switch
        {
            GitFileDiffKind.Binary => FileDiffViewKind.Binary,
            GitFileDiffKind.TooLarge => FileDiffViewKind.TooLarge,
            _ => FileDiffViewKind.Text,
        },
        null,
        diff.Hunks);
}
