using Graft.Core.Diff;
using Graft.Core.Model;

namespace Graft.Core.Merge;

/// <summary>
/// One entry in a merge's <see cref="AssetMerge.Conflicts"/>. Either a value conflict
/// (Kind in Concurrent* / Deceit) at a property-or-blueprint path, an object-add conflict
/// (Kind = CreateWithClashingName, path = Object/&lt;ObjectName&gt;, BaseObject = null), or
/// an element conflict inside an array property (ConcurrentModification / Unmergeable with
/// path = Package/Exports[ExportIndex]/Properties/.../&lt;Property&gt;/[ArrayIndex], and Base /
/// Ours / Theirs set to the element <see cref="PropertyValue"/>s).
/// </summary>
public sealed record MergeConflict
{
    public required ModelPath Path { get; init; }
    public required ConflictKind Kind { get; init; }
    public ChangeCategory Category { get; init; }
    /// <summary>
    /// Left at the enum default when no category is given.
    /// </summary>
    public PropertyValue? Base { get; init; }
    public PropertyValue? Ours { get; init; }
    public PropertyValue? Theirs { get; init; }
    public AssetExport? BaseObject { get; init; }
    public AssetExport? OursObject { get; init; }
    public AssetExport? TheirsObject { get; init; }
    /// <summary>
    /// Defaults to Ours, so an unresolved conflict still names a side; IsResolved, not this value,
    /// marks whether it was chosen.
    /// </summary>
    public MergeSide Resolution { get; init; } = MergeSide.Ours;
    public bool IsResolved { get; init; }
    /// <summary>
    /// Object conflicts are told apart by any export snapshot being set; an object-add clash leaves
    /// BaseObject null, so Ours or Theirs must carry it.
    /// </summary>
    public bool IsObjectConflict => BaseObject != null || OursObject != null || TheirsObject != null;
}
