namespace Graft.Core.Git.Graph;

//Why an edge is drawn in the row it is drawn in.
public enum GraphEdgeKind : byte
{
    /// <summary>
    /// The edge passes through the row without touching the commit drawn there.
    /// </summary>
    Through,

    //The edge ends at the commit, arriving from a child further up.
    Incoming,

    //The edge leaves the commit towards a parent further down.
    Outgoing
}
