using Graft.Application.Assets;
using Graft.Core.Git;

namespace Graft.Application.Repositories;

/// <summary>
/// The three resolved sides of a conflicted repo file — ancestor, ours,
/// theirs — each materialised verbatim if it exists. A missing side is
/// <see cref="ConflictSideContent.None"/>, not an error: applied delete /
/// modify on either side is a real cell shape.
/// </summary>
public sealed record ConflictContents(
    GitConflictEntry Entry,
    ConflictSideContent Base,
    ConflictSideContent Ours,
    ConflictSideContent Theirs);

/// <summary>
/// The base→ours and base→theirs diffs for a conflicted file whose format has
/// a comparer, so the resolver has something to compare against beyond the raw
/// conflict. Null when the format does not; then the three contents are all
/// there is.
/// </summary>
public sealed record ConflictDiffView(
    GitConflictEntry Entry,
    bool IsStructured,
    string? Message,
    AssetDiffResult? BaseToOurs,
    AssetDiffResult? BaseToTheirs);

/// <summary>One side of a conflicted file, verbatim; <see cref="None"/> when that side has no file.</summary>
public sealed record ConflictSideContent(bool Exists, ReadOnlyMemory<byte> Content)
{
    public static ConflictSideContent None { get; } = new(false, ReadOnlyMemory<byte>.Empty);
}
