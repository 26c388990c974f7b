using Graft.Core.Diff;
using Graft.Core.Model;

namespace Graft.Core.Merge;

/// <summary>Which of the three sides a value, node, anchor, or edit was sourced from.</summary>
public enum MergeSide
{
    /// <summary>
    /// The common ancestor that both Ours and Theirs are compared against.
    /// </summary>
    Base,
    /// <summary>
    /// The side being merged into.
    /// </summary>
    Ours,
    /// <summary>
    /// The incoming side whose changes are applied onto Ours.
    /// </summary>
    Theirs,
}

/// <summary>
/// The file-level disposition of merging one asset (or one unrecognized file). Orthogonal to
/// <see cref="ConflictKind"/>.
/// </summary>
public enum AssetMergeKind
{
    /// <summary>Merged with no conflicts; written to the working tree for local verification.</summary>
    Clean,

    /// <summary>Some conflicts; the contributions are conflicted and nothing is written.</summary>
    Conflicted,

    /// <summary>The file could not be analyzed (diagnosed or unrecognized); everything is taken whole from one side.</summary>
    Unmergeable,
}
