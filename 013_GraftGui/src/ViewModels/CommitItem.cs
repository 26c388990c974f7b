using System.ComponentModel;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Graft.Core.Git;
using Graft.Core.Git.Graph;
using Graft.Gui.Mvvm;

namespace Graft.Gui.ViewModels;

/// <summary>
/// One row of the history list: the commit, its labels and dates, and its piece of the commit
/// graph (drawn from its <see cref="GraphRow"/> at the column's current lane extent).
/// </summary>
public sealed class CommitItem : ViewModelBase
{
    /// <summary>The width of one graph lane, as <see cref="CommitGraphMetrics"/> counts it.</summary>
    public const double LaneWidth = 22;

    /// <summary>The height of one history row.</summary>
    public const double RowHeight = 32;

    /// <summary>The lane colors the theme publishes (<c>Graph.Lane0..6</c>).</summary>
    private const int LaneColors = 7;

    private const double DotRadius = 4;

    private bool _isDimmed;
    private bool _isOnHighlightedLane;
    private string? _avatarPath;

    public CommitItem(
        GitCommitInfo commit,
        GraphRow graph,
        CommitGraphMetrics metrics,
        DateTimeOffset now,
        Func<GitRefLabel, bool>? isRefShown = null,
        Func<GitRefLabel, bool>? isGrouped = null)
    {
        ArgumentNullException.ThrowIfNull(commit);
        ArgumentNullException.ThrowIfNull(graph);
        ArgumentNullException.ThrowIfNull(metrics);
        Commit = commit;
        Graph = graph;
        Metrics = metrics;
        ShortHash = commit.Hash.Length > 7 ? commit.Hash[..7] : commit.Hash;
        RelativeDate = ViewModels.RelativeDate.ForList(commit.AuthorDate, now);
        AbsoluteDate = commit.AuthorDate.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
        FullDate = ViewModels.RelativeDate.ForDetails(commit.AuthorDate, now);
        RefLabels = commit.Refs
            .Where(label => isRefShown?.Invoke(label) ?? true)
            .Select(label => new RefLabelItem(label) { IsGrouped = isGrouped?.Invoke(label) ?? false })
            .ToList();
        IsHead = commit.Refs.Any(label => label.Kind == GitRefKind.Head);
        // The graph is drawn against the column's lane extent, which grows as pages arrive.
        metrics.PropertyChanged += OnMetricsChanged;
    }

    public GitCommitInfo Commit { get; }

    /// <summary>The commit's row of the graph layout.</summary>
    public GraphRow Graph { get; }

    /// <summary>The same row, under the name the code-built row binds.</summary>
    public GraphRow GraphRow => Graph;

    /// <summary>The graph column's width and lane extent, shared by all rows.</summary>
    public CommitGraphMetrics Metrics { get; }

    public string ShortHash { get; }

    public string ShortSha => ShortHash;

    /// <summary>Whether the short hash is shown: on rows without labels, where there is room for it.</summary>
    public bool ShowShortSha => !HasRefLabels;

    public string Message => Commit.Message;

    public string Subject => Commit.Subject;

    /// <summary>The message below its first line, trimmed; empty when there is none.</summary>
    public string Body
    {
        get
        {
            var message = Commit.Message.Trim();
            var newline = message.IndexOf('\n', StringComparison.Ordinal);
            return newline < 0 ? string.Empty : message[(newline + 1)..].Trim();
        }
    }

    public bool HasBody => Body.Length > 0;

    public string Author => Commit.AuthorName;

    public string AuthorEmail => Commit.AuthorEmail;

    /// <summary>The committer, when another than the author.</summary>
    public string Committer => Commit.HasSeparateCommitter ? Commit.CommitterName : string.Empty;

    public bool HasCommitter => Commit.HasSeparateCommitter;

    /// <summary>Up to two initials of the author, for an avatar placeholder.</summary>
    public string Initials => string.Concat(Author
        .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Take(2)
        .Select(part => char.ToUpper(part[0], CultureInfo.CurrentCulture)));

    /// <summary>The date as the list shows it (relative).</summary>
    public string DateText => RelativeDate;

    public string Date => RelativeDate;

    public string RelativeDate { get; }

    public string AbsoluteDate { get; }

    /// <summary>The date as the details pane shows it.</summary>
    public string FullDate { get; }

    public string Tooltip => string.Join(Environment.NewLine, Subject, $"{Author} · {AbsoluteDate}", Commit.Hash);

    /// <summary>Whether the commit is not pushed yet.</summary>
    public bool IsLocal => Graph.IsLocal;

    /// <summary>Whether HEAD points here.</summary>
    public bool IsHead { get; }

    public IReadOnlyList<RefLabelItem> RefLabels { get; }

    public IReadOnlyList<RefLabelItem> Refs => RefLabels;

    public bool HasRefLabels => RefLabels.Count > 0;

    public string RefLabelsTooltip => string.Join(Environment.NewLine, RefLabels.Select(label => label.Name));

    /// <summary>The author's cached avatar file, once it is fetched.</summary>
    public string? AvatarPath
    {
        get => _avatarPath;
        set
        {
            if (SetProperty(ref _avatarPath, value))
            {
                OnPropertyChanged(nameof(AvatarUrl));
                OnPropertyChanged(nameof(HasAvatar));
            }
        }
    }

    public string? AvatarUrl => _avatarPath;

    public bool HasAvatar => _avatarPath is not null;

    /// <summary>Greyed because another lane is highlighted.</summary>
    public bool IsDimmed
    {
        get => _isDimmed;
        set => SetProperty(ref _isDimmed, value);
    }

    /// <summary>On the highlighted lane.</summary>
    public bool IsOnHighlightedLane
    {
        get => _isOnHighlightedLane;
        set => SetProperty(ref _isOnHighlightedLane, value);
    }

    /// <summary>The commit's dot.</summary>
    public Geometry GraphCircleGeometry =>
        new EllipseGeometry(new Rect(X(Graph.Lane) - DotRadius, RowHeight / 2 - DotRadius, DotRadius * 2, DotRadius * 2));

    /// <summary>The lines that stay in their lane through this row.</summary>
    public Geometry GraphLineGeometry => Lines(straight: true);

    /// <summary>The lines that change lane in this row: merges in and branches out.</summary>
    public Geometry GraphCornerGeometry => Lines(straight: false);

    public IBrush? GraphStroke => LaneBrush(Graph.ColorIndex);

    public IBrush? GraphCornerStroke =>
        LaneBrush(Graph.Edges.FirstOrDefault(e => e.FromLane != e.ToLane) is { FromLane: var from, ToLane: var to } edge && from != to
            ? edge.ColorIndex
            : Graph.ColorIndex);

    /// <summary>Whether the commit's subject, hash or author contains <paramref name="text"/> (empty matches all).</summary>
    public bool Matches(string? text) =>
        string.IsNullOrEmpty(text)
        || Commit.Subject.Contains(text, StringComparison.OrdinalIgnoreCase)
        || Commit.Hash.StartsWith(text, StringComparison.OrdinalIgnoreCase)
        || Commit.AuthorName.Contains(text, StringComparison.OrdinalIgnoreCase)
        || RefLabels.Any(label => label.Name.Contains(text, StringComparison.OrdinalIgnoreCase));

    private double X(int lane) => (lane + Metrics.Extent) * LaneWidth + LaneWidth / 2;

    private Geometry Lines(bool straight)
    {
        var geometry = new StreamGeometry();
        using var context = geometry.Open();
        foreach (var edge in Graph.Edges)
        {
            if ((edge.FromLane == edge.ToLane) != straight)
                continue;
            var (top, bottom) = edge.Kind switch
            {
                GraphEdgeKind.Incoming => (0d, RowHeight / 2),
                GraphEdgeKind.Outgoing => (RowHeight / 2, RowHeight),
                _ => (0d, RowHeight),
            };
            var from = new Point(X(edge.FromLane), top);
            var to = new Point(X(edge.ToLane), bottom);
            context.BeginFigure(from, false);
            if (straight)
            {
                context.LineTo(to);
            }
            else
            {
                var middle = (top + bottom) / 2;
                context.CubicBezierTo(new Point(from.X, middle), new Point(to.X, middle), to);
            }
            context.EndFigure(false);
        }
        return geometry;
    }

    private static IBrush? LaneBrush(int colorIndex) =>
        Avalonia.Application.Current is { } app
        && app.TryFindResource("Graph.Lane" + (((colorIndex % LaneColors) + LaneColors) % LaneColors), out var found)
            ? found as IBrush
            : null;

    private void OnMetricsChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(CommitGraphMetrics.Extent))
            return;
        OnPropertyChanged(nameof(GraphCircleGeometry));
        OnPropertyChanged(nameof(GraphLineGeometry));
        OnPropertyChanged(nameof(GraphCornerGeometry));
    }
}
