namespace Graft.Core.Git.Graph;

/// <summary>One commit's header row plus the edges drawn beside it.</summary>
/// <param name="Hash">Commit id.</param>
/// <param name="Lane">Lane the commit sits in.</param>
/// <param name="ColorIndex">Colour of the commit's own lane and of the edge continuing it.</param>
/// <param name="Edges">Edges on this row: inbound to the commit, passing through, and outgoing to its parents.</param>
/// <param name="LaneCount">Width needed: the number of lanes from <see cref="MinLane" /> to <see cref="MaxLane" />.</param>
/// <param name="IsMerge">True when the commit has more than one parent.</param>
/// <param name="MinLane">Lowest lane the row reaches, the commit's own lane and pass-throughs included.</param>
/// <param name="MaxLane">Highest lane the row reaches — see <see cref="MinLane" />.</param>
/// <param name="IsLocal">True when the commit is unpushed, local-only work.</param>
public sealed record GraphRow(string Hash, int Lane, int ColorIndex, IReadOnlyList<GraphEdge> Edges, int LaneCount, bool IsMerge, int MinLane = 0, int MaxLane = 0, bool IsLocal = false);
