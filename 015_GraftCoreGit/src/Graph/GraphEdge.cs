/*
 * Holds one immutable edge segment of a graph row: its kind, its start and end lanes, its colour
 * index, and whether it is dashed.
 */
namespace Graft.Core.Git.Graph;

/// <summary>Describes one graph edge segment of a row.</summary>
public readonly record struct GraphEdge
{
    public GraphEdge(GraphEdgeKind kind, short fromLane, short toLane, short colorIndex, bool isDashed = false)
    {
        Kind = kind;
        FromLane = fromLane;
        ToLane = toLane;
        ColorIndex = colorIndex;
        IsDashed = isDashed;
    }

    /// <summary>
    /// Lanes can be negative, and a pass-through edge starts and ends in one lane.
    /// </summary>
    public short FromLane { get; }

    public short ToLane { get; }

    public short ColorIndex { get; }

    public GraphEdgeKind Kind { get; }

    public bool IsDashed { get; }
}
