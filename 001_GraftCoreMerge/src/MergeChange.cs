using Graft.Core.Diff;

namespace Graft.Core.Merge;

/// <summary>
/// An auto-applied change in a merge (the side that differs from base where the other side is
/// untouched, so there's nothing to adjudicate).
/// </summary>
public sealed record MergeChange(ModelPath Path, MergeSide Source, bool BothSides = false);
