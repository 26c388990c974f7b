namespace Graft.Core.Git.Graph;

/// <summary>Lays a commit graph out one commit (row) at a time.</summary>
/// <remarks>
/// <para>
/// The main-branch spine sits in lane 0 with colour <see cref="MainColor" />. Every other lane
/// takes one of the remaining colours round-robin, preferring colours that no open lane uses.
/// </para>
/// </remarks>
public sealed class CommitGraphLayout
{
    /// <summary>The lane colour index reserved for the main-branch spine.</summary>
    public const int MainColor = 0;

    private readonly string? _mainTip;
    private int _nextColor;

    private bool _mainStarted;

    /// <summary>Creates a layout.</summary>
    /// <param name="colorCount">
    /// Total colours, including <see cref="MainColor" />; other lanes use the remaining
    /// <c>colorCount - 1</c> round-robin.
    /// </param>
    /// <param name="mainTip">
    /// The commit at the tip of the main branch. When null, the first commit added starts the
    /// main spine.
    /// </param>
    public CommitGraphLayout(int colorCount = 8, string? mainTip = null)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(colorCount, 1);
        ColorCount = colorCount;
        _mainTip = mainTip;
    }

    /// <summary>Number of usable colour indexes.</summary>
    public int ColorCount { get; }

    private readonly SortedDictionary<int, Lane> _lanes = new();
    private readonly HashSet<int> _freedThisRow = [];
    private readonly List<int> _waitingBuffer = [];
    private readonly List<GraphEdge> _edgeBuffer = [];
    private readonly HashSet<int> _colorsInUse = [];

    /// <summary>Adds the next commit row top-down; children must come before their parents.</summary>
    /// <param name="hash">Commit id.</param>
    /// <param name="parents">
    /// Parent ids in order — <c>[0]</c> continues this commit's lane, the others open branches;
    /// empty for a root.
    /// </param>
    /// <param name="isLocal">True when the commit is local-only, unpushed work.</param>
    /// <returns>The fully laid-out row.</returns>
    public GraphRow Add(string hash, IReadOnlyList<string> parents, bool isLocal = false)
    {
        ArgumentException.ThrowIfNullOrEmpty(hash);
        ArgumentNullException.ThrowIfNull(parents);

        _freedThisRow.Clear();
        _waitingBuffer.Clear();
        _edgeBuffer.Clear();

        // 1. Was this commit expected by some lane, and did any of them belong to main?
        var mainWaiting = false;
        foreach (var (slot, lane) in _lanes)
        {
            if (lane.Waiting == hash)
            {
                _waitingBuffer.Add(slot);
                mainWaiting |= lane.IsMain;
            }
        }

        // With no main tip given, only the very first commit starts the spine; after that main
        // continues only where a main lane waits for this commit.
        var startsMain = (_mainTip is null ? !_mainStarted : hash == _mainTip) || mainWaiting;
        _mainStarted = true;

        // 2. Choose this commit's lane and colour.
        //    The spine (main) starts in lane 0 with MainColor. A commit that lanes wait for joins
        //    the innermost of them. Any other commit starts a fresh lane with a rotating colour.
        int slotHere;
        int colorHere;

        if (startsMain)
        {
            // If a non-main lane already sits in lane 0, this assignment overwrites it in step 5
            // once the commit has parents.
            slotHere = 0;
            colorHere = MainColor;
        }
        else if (_waitingBuffer.Count > 0)
        {
            // Expected commit: take the innermost waiting lane's slot + colour.
            slotHere = _waitingBuffer[0];
            var bestRank = Rank(slotHere);
            for (var i = 1; i < _waitingBuffer.Count; i++)
            {
                var r = Rank(_waitingBuffer[i]);
                if (r < bestRank)
                {
                    slotHere = _waitingBuffer[i];
                    bestRank = r;
                }
            }
            // Read before step 3 removes the waiting lanes from the dictionary.
            colorHere = _lanes[slotHere].Color;
        }
        else
        {
            slotHere = TakeFreeLane();
            colorHere = NextColor();
        }

        // 3. Draw inbound edges from every waiting lane to the commit and free those lanes.
        foreach (var src in _waitingBuffer)
        {
            // Casts to short cannot overflow because TakeFreeLane refuses any lane outside the
            // short range.
            _edgeBuffer.Add(new GraphEdge(GraphEdgeKind.Incoming, (short)src, (short)slotHere, (short)_lanes[src].Color, _lanes[src].IsDashed));
            _lanes.Remove(src);
            if (src != slotHere)
            {
                // A lane vacated by a merge line on this row would collide with that line if a new
                // branch opened in it on the same row.
                _freedThisRow.Add(src); // not reusable on this row
            }
        }

        // 4. Pass-through edges for every lane that survived from above.
        foreach (var (slot, lane) in _lanes)
        {
            _edgeBuffer.Add(new GraphEdge(GraphEdgeKind.Through, (short)slot, (short)slot, (short)lane.Color, lane.IsDashed));
        }

        // 5. Outgoing edges to this commit's parents, and the lane state below it.
        for (var i = 0; i < parents.Count; i++)
        {
            var parent = parents[i];
            if (i == 0)
            {
                // The first parent keeps this commit's lane and colour, so a line of first parents
                // stays straight and single-coloured.
                _lanes[slotHere] = new Lane(parent, colorHere, IsMain: startsMain, isLocal);
                _edgeBuffer.Add(new GraphEdge(GraphEdgeKind.Outgoing, (short)slotHere, (short)slotHere, (short)colorHere, isLocal));
                continue;
            }

            // A further parent: open a new lane, sharing the colour of a lane already waiting for it or taking a fresh one.
            var joinsExisting = false;
            // Only read when joinsExisting is true.
            var existingColor = 0;
            foreach (var (_, lane) in _lanes)
            {
                if (lane.Waiting == parent)
                {
                    joinsExisting = true;
                    existingColor = lane.Color;
                    break;
                }
            }

            // Each further parent gets its own lane even when another lane already waits for it;
            // both lanes converge on that parent's row.
            var slot = TakeFreeLane();
            var color = joinsExisting ? existingColor : NextColor();
            _lanes[slot] = new Lane(parent, color, IsMain: false, isLocal);
            _edgeBuffer.Add(new GraphEdge(GraphEdgeKind.Outgoing, (short)slotHere, (short)slot, (short)color, isLocal));
        }

        // 6. Row span: the lowest and highest lanes any edge on this row reaches.
        var minLane = slotHere;
        var maxLane = slotHere;
        foreach (var edge in _edgeBuffer)
        {
            // Pass-through lanes can lie outside both the commit and its parents' lanes, so every
            // edge counts; lanes may be negative.
            minLane = Math.Min(minLane, Math.Min(edge.FromLane, edge.ToLane));
            maxLane = Math.Max(maxLane, Math.Max(edge.FromLane, edge.ToLane));
        }

        return new GraphRow(hash, slotHere, colorHere, _edgeBuffer.ToArray(), maxLane - minLane + 1, parents.Count > 1, minLane, maxLane, isLocal);
    }

    /// <summary>
    /// Orders lanes outward from zero, alternating sides: lane 0 is rank 0, lane 1 rank 1, lane -1
    /// rank 2, lane 2 rank 3, lane -2 rank 4. Lower rank means closer to the spine.
    /// </summary>
    private static int Rank(int lane) => lane <= 0 ? -lane * 2 : lane * 2 - 1;

    /// <summary>
    /// Inverse of Rank: rank 3 gives lane 2, rank 4 gives lane -2. Rank(LaneOfRank(r)) == r for
    /// every r &gt;= 0.
    /// </summary>
    private static int LaneOfRank(int rank) => rank == 0 ? 0 : rank % 2 == 1 ? (rank + 1) / 2 : -rank / 2;

    private int TakeFreeLane()
    {
        // Starts at rank 1 so lane 0 is never handed out here; only a main-spine commit takes lane
        // 0.
        for (var rank = 1; ; rank++)
        {
            var laneNumber = LaneOfRank(rank);
            if (!_lanes.ContainsKey(laneNumber) && !_freedThisRow.Contains(laneNumber))
            {
                if (laneNumber is > short.MaxValue or < short.MinValue)
                {
                    throw new InvalidOperationException($"The commit graph needs lane {laneNumber}, outside the {short.MinValue}..{short.MaxValue} range of graph row edges.");
                }

                return laneNumber;
            }
        }
    }

    private int NextColor()
    {
        // With a single colour every lane shares the main colour.
        if (ColorCount == 1)
        {
            return MainColor;
        }

        _colorsInUse.Clear();
        foreach (var (_, lane) in _lanes)
        {
            _colorsInUse.Add(lane.Color);
        }

        // Other lanes use indexes 1..ColorCount-1 round-robin, skipping the main colour index.
        for (var attempt = 0; attempt < ColorCount - 1; attempt++)
        {
            // Maps into 1..ColorCount-1; with ColorCount 8 and _nextColor 9, attempt 0 gives 1 + 9
            // % 7 = 3.
            var color = 1 + (_nextColor + attempt) % (ColorCount - 1);
            if (!_colorsInUse.Contains(color))
            {
                // Advances past the chosen colour so the next search starts just after it.
                _nextColor += attempt + 1;
                return color;
            }
        }

        // Every non-main colour is in use, so colours repeat in plain rotation.
        return 1 + _nextColor++ % (ColorCount - 1);
    }

    /// <summary>An open lane below the current row: the commit it waits for, its colour, whether it is the main spine, and whether it is drawn dashed.</summary>
    private readonly record struct Lane(string Waiting, int Color, bool IsMain, bool IsDashed);
}
