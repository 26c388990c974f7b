using Graft.Core.Diff;
using Graft.Core.Model;

namespace Graft.Core.Merge;

/// <summary>The detection families of conflict.</summary>
public enum ConflictKind
{
    /// <summary>
    /// Both sides edited the same value differently relative to Base.
    /// </summary>
    BothChanged,
    ChangedAndRemoved,
    AddedDifferently,
    NameClash,
    /// <summary>
    /// Changed in a file that could not be analyzed.
    /// </summary>
    UnanalyzedChanged,
}
