using System.Collections.Immutable;
using Graft.Core.Model;

namespace Graft.Core.Merge;

/// <summary>Outcome of a per-asset <see cref="ThreeWayMerger.Merge(Graft.Core.Model.AssetPackage,Graft.Core.Model.AssetPackage,Graft.Core.Model.AssetPackage,AssetMerge?)"/>.</summary>
public sealed record AssetMerge
{
    public required AssetMergeKind Kind { get; init; }
    /// <summary>
    /// May be null, since the record sets no rule tying it to Kind.
    /// </summary>
    public AssetPackage? Package { get; init; }

    /// <summary>Auto-applied changes (either side).</summary>
    public IReadOnlyList<MergeChange> Changes { get; init; } = System.Array.Empty<MergeChange>();

    /// <summary>All conflicts (resolved or not). The unresolved count is the one that gates commit.</summary>
    public IReadOnlyList<MergeConflict> Conflicts { get; init; } = System.Array.Empty<MergeConflict>();

    public int AutoResolvedCount { get; init; }
    public string? UnmergeableReason { get; init; }

    /// <summary>
    /// Counted on each read rather than stored, so it stays in step with Conflicts; zero means
    /// nothing blocks the commit.
    /// </summary>
    public int UnresolvedCount => Conflicts.Count(c => !c.IsResolved);
}
