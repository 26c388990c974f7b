using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Graft.Core.Git.Graph;

namespace Graft.Gui.Controls;

/// <summary>
/// One history row's piece of the commit graph: the lines through, into and out of the row and
/// the commit's dot, in the theme's lane colours (<c>Graph.Lane0..6</c>). Lanes are
/// <see cref="LaneWidth"/> wide, offset by the column's extent and clipped to its width.
/// </summary>
public sealed class CommitGraphRowControl : Control
{
    public const double LaneWidth = 22;

    private const int LaneColors = 7;
    private const double DotRadius = 4;

    public static readonly StyledProperty<GraphRow?> RowProperty =
        AvaloniaProperty.Register<CommitGraphRowControl, GraphRow?>(nameof(Row));

    public static readonly StyledProperty<bool> IsHeadProperty =
        AvaloniaProperty.Register<CommitGraphRowControl, bool>(nameof(IsHead));

    /// <summary>Lanes either side of the branch's own lane that the column holds.</summary>
    public static readonly StyledProperty<int> ExtentProperty =
        AvaloniaProperty.Register<CommitGraphRowControl, int>(nameof(Extent));

    public static readonly StyledProperty<double> ColumnWidthProperty =
        AvaloniaProperty.Register<CommitGraphRowControl, double>(nameof(ColumnWidth), LaneWidth);

    /// <summary>The highlighted lane colour; lines of other colours are drawn faint. Null: none.</summary>
    public static readonly StyledProperty<int?> HighlightColorProperty =
        AvaloniaProperty.Register<CommitGraphRowControl, int?>(nameof(HighlightColor));

    static CommitGraphRowControl()
    {
        AffectsMeasure<CommitGraphRowControl>(ColumnWidthProperty);
        AffectsRender<CommitGraphRowControl>(RowProperty, IsHeadProperty, ExtentProperty, ColumnWidthProperty, HighlightColorProperty);
        ClipToBoundsProperty.OverrideDefaultValue<CommitGraphRowControl>(true);
    }

    public GraphRow? Row
    {
        get => GetValue(RowProperty);
        set => SetValue(RowProperty, value);
    }

    public bool IsHead
    {
        get => GetValue(IsHeadProperty);
        set => SetValue(IsHeadProperty, value);
    }

    public int Extent
    {
        get => GetValue(ExtentProperty);
        set => SetValue(ExtentProperty, value);
    }

    public double ColumnWidth
    {
        get => GetValue(ColumnWidthProperty);
        set => SetValue(ColumnWidthProperty, value);
    }

    public int? HighlightColor
    {
        get => GetValue(HighlightColorProperty);
        set => SetValue(HighlightColorProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize) => new(ColumnWidth, 0);

    public override void Render(DrawingContext context)
    {
        if (Row is not { } row)
            return;
        var height = Bounds.Height;
        var middle = height / 2;
        foreach (var edge in row.Edges)
        {
            var (top, bottom) = edge.Kind switch
            {
                GraphEdgeKind.Incoming => (0d, middle),
                GraphEdgeKind.Outgoing => (middle, height),
                _ => (0d, height),
            };
            var pen = new Pen(Lane(edge.ColorIndex), 2, edge.IsDashed ? new DashStyle([2, 2], 0) : null, PenLineCap.Round);
            var from = new Point(X(edge.FromLane), top);
            var to = new Point(X(edge.ToLane), bottom);
            if (edge.FromLane == edge.ToLane)
            {
                context.DrawLine(pen, from, to);
                continue;
            }
            var geometry = new StreamGeometry();
            using (var path = geometry.Open())
            {
                var bend = (top + bottom) / 2;
                path.BeginFigure(from, false);
                path.CubicBezierTo(new Point(from.X, bend), new Point(to.X, bend), to);
                path.EndFigure(false);
            }
            context.DrawGeometry(null, pen, geometry);
        }
        var dot = Lane(row.ColorIndex);
        var radius = IsHead ? DotRadius + 1.5 : DotRadius;
        context.DrawEllipse(dot, null, new Point(X(row.Lane), middle), radius, radius);
    }

    private double X(int lane) => (lane + Extent) * LaneWidth + LaneWidth / 2;

    private IBrush Lane(int colorIndex)
    {
        var brush = this.TryFindResource("Graph.Lane" + (((colorIndex % LaneColors) + LaneColors) % LaneColors), out var found)
            && found is IBrush lane ? lane : Brushes.Gray;
        // Lines off the highlighted lane are drawn faint.
        return HighlightColor is { } highlighted && highlighted != colorIndex
            ? new SolidColorBrush(brush is ISolidColorBrush solid ? solid.Color : Colors.Gray, 0.3)
            : brush;
    }
}
