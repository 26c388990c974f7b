using Graft.Core.Model;

namespace Graft.Core.Diff;

/// <summary>
/// Result of AssetDiffer.Diff. When Kind is Unparsed, only UnparsedReason is set and Exports and
/// RecreatedExports keep their defaults.
/// </summary>
public sealed record AssetDiff
{
    /// <summary>Whether and how the assets changed.</summary>
    public required DiffKind Kind { get; init; }

    /// <summary>The changes per export, including added and removed ones. Ordered by path.</summary>
    public EquatableArray<ExportDiff> Exports { get; init; }

    /// <summary>
    /// New exports recognized as recreations of old ones, reported as renames.
    /// </summary>
    public EquatableArray<ExportRename> RecreatedExports { get; init; }

    /// <summary>Why the assets couldn't be compared structurally, when <see cref="Kind"/> is <see cref="DiffKind.Unparsed"/>.</summary>
    public string? UnparsedReason { get; init; }
}
