/*
 * Draws a diff's node graph: rounded node boxes with coloured headers, labelled input and output
 * pins, and curved links between pins, all coloured by change kind. The control does no layout of
 * its own. Its desired size is the graph's Width and Height, and each node carries its own X and
 * Y. Render draws every link first so the node boxes cover the link ends. DrawLink and DrawNode
 * both take row positions from RowY, so link ends line up with the pin rows. Colours come from
 * theme resources with fixed fallbacks, and a theme change while attached triggers a repaint.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Graft.Core.Diff;
using Graft.Gui.ViewModels;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Graft.Gui.Controls;

public sealed class NodeGraphControl : Control
{
  public static readonly StyledProperty<NodeGraphItem?> GraphProperty = AvaloniaProperty.Register<NodeGraphControl, NodeGraphItem?>(nameof(NodeGraphControl.Graph));
  private const double Corner = 4;
  private const double ContextOpacity = 0.55;
  /// <summary>
  /// Dash of 4 on and 3 off, used for removed links and nodes.
  /// </summary>
  private static readonly DashStyle _dash = new([4, 3], 0);
  /// <summary>
  /// Near-black title colour, used on light header fills.
  /// </summary>
  private static readonly IBrush _headerText = new ImmutableSolidColorBrush(Color.FromRgb(16, 18, 21));

  static NodeGraphControl()
  {
    AffectsRender<NodeGraphControl>(GraphProperty);
    AffectsMeasure<NodeGraphControl>(GraphProperty);
  }

  public NodeGraphItem? Graph
  {
    get => GetValue(GraphProperty);
    set => SetValue(GraphProperty, value);
  }

  protected override Size MeasureOverride(Size availableSize)
  {
    var graph = Graph;
    // A null graph measures as zero size.
    return graph is null ? default : new Size(graph.Width, graph.Height);
  }

  protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
  {
    base.OnAttachedToVisualTree(e);
    // Each subscription made on attach is matched by one removal on detach.
    ActualThemeVariantChanged += OnThemeChanged;
  }

  protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
  {
    ActualThemeVariantChanged -= OnThemeChanged;
    base.OnDetachedFromVisualTree(e);
  }

  private void OnThemeChanged(object? sender, EventArgs e)
  {
    InvalidateVisual();
  }

  public override void Render(DrawingContext context)
  {
    base.Render(context);

    var graph = Graph;
    if (graph is null)
      return;

    // Links first, nodes over them; an orphan link is a malformed document, not a layout.
    var nodes = graph.Nodes.ToDictionary(n => n.Key, StringComparer.Ordinal);
    var dim = Brush("Brush.TextDim", Brushes.Gray);
    // Nodes are indexed by key with ordinal comparison. ToDictionary throws on duplicate keys, and
    // a link whose endpoint key is absent is skipped.
    foreach (var link in graph.Links)
    {
      if (nodes.TryGetValue(link.FromNode, out var from) && nodes.TryGetValue(link.ToNode, out var to))
        DrawLink(context, link, from, to, dim);
    }

    foreach (var node in graph.Nodes)
    {
      // Context nodes are drawn at reduced opacity. The using pops the opacity at the end of each
      // iteration, so it never compounds across nodes.
      using var state = context.PushOpacity(node.IsContext ? ContextOpacity : 1);
      DrawNode(context, node, dim);
    }
  }

  private void DrawLink(DrawingContext context, NodeGraphLink link, NodeGraphNode from, NodeGraphNode to, IBrush dim)
  {
    // A link leaves the source's right edge at its output pin row and enters the target's left
    // edge at its input pin row.
    var start = new Point(from.X + NodeGraphNode.Width, PinY(from, from.Outputs, link.FromPin));
    var end = new Point(to.X, PinY(to, to.Inputs, link.ToPin));
    // The control points sit horizontally off each end, giving flat tangents. The offset is half
    // the horizontal gap with a minimum of 40: a gap of 60 gives 40, and a gap of 300 gives 150.
    var control = Math.Max(40, Math.Abs(end.X - start.X) / 2);

    var path = new StreamGeometry();
    using (var geometry = path.Open())
    {
      geometry.BeginFigure(start, false);
      geometry.CubicBezierTo(new Point(start.X + control, start.Y), new Point(end.X - control, end.Y), end, true);
      geometry.EndFigure(false);
    }

    // Added links get a solid, thicker pen and removed links a dashed one. Every other value,
    // including Changed and null, uses the dim pen.
    var pen = link.Change switch
    {
      ChangeKind.Added => new Pen(Brush("Brush.Added", Brushes.Green), 1.8),
      ChangeKind.Removed => new Pen(Brush("Brush.Removed", Brushes.Red), 1.6, _dash),
      _ => new Pen(dim, 1.4),
    };

    // Links with no change are faded to 0.7; changed links draw at full opacity.
    using var fade = context.PushOpacity(link.Change is null ? 0.7 : 1);
    context.DrawGeometry(null, pen, path);
  }

  private void DrawNode(DrawingContext context, NodeGraphNode node, IBrush dim)
  {
    var rect = new Rect(node.X, node.Y, NodeGraphNode.Width, node.Height);
    // Only added and removed nodes recolour the header. Changed nodes keep their kind colour and
    // show the change through the ring pen instead.
    var header = node.Change switch
    {
      ChangeKind.Added => Brush("Brush.Added", Brushes.Green),
      ChangeKind.Removed => Brush("Brush.Removed", Brushes.Red),
      _ => KindBrush(node.Kind),
    };

    var ring = node.Change switch
    {
      ChangeKind.Added => new Pen(Brush("Brush.Added", Brushes.Green), 1.5),
      ChangeKind.Removed => new Pen(Brush("Brush.Removed", Brushes.Red), 1.5, _dash),
      ChangeKind.Changed => new Pen(Brush("Brush.Changed", Brushes.Orange), 1.5),
      _ => new Pen(Brush("Brush.BorderStrong", Brushes.DimGray)),
    };

    context.DrawRectangle(Brush("Brush.Surface", Brushes.Black), null, rect, Corner, Corner);

    // Clipping to the rounded rectangle stops the square header fill from poking past the top
    // corners.
    using (context.PushClip(new RoundedRect(rect, Corner)))
      context.FillRectangle(header, new Rect(rect.X, rect.Y, rect.Width, NodeGraphNode.HeaderHeight));

    // The outline is drawn after the header so it sits on top of it.
    context.DrawRectangle(null, ring, rect, Corner, Corner);
    // The title starts 8 in from the left edge, and its width leaves a small margin before the
    // right edge; longer titles end in an ellipsis.
    DrawText(context, node.Title, new Point(rect.X + 8, rect.Y + 4), HeaderText(header), 11, FontWeight.SemiBold, rect.Width - 14, false);

    var small = Brush("Brush.TextDim", Brushes.Gray);
    for (var index = 0; index < node.Inputs.Count; index++)
    {
      var y = RowY(node, index);
      // The input pin circle sits 10 in from the left edge. Its label starts just right of it and
      // may use up to half the width plus 40.
      context.DrawEllipse(null, new Pen(dim), new Point(rect.X + 10, y), 3, 3);
      DrawText(context, node.Inputs[index].Label, new Point(rect.X + 18, y - 7), small, 10.5, FontWeight.Normal, rect.Width / 2 + 40, false);
    }

    for (var index = 0; index < node.Outputs.Count; index++)
    {
      var y = RowY(node, index);
      // Output labels end 18 in from the right edge and are limited to half the width.
      context.DrawEllipse(null, new Pen(dim), new Point(rect.Right - 10, y), 3, 3);
      DrawText(context, node.Outputs[index].Label, new Point(rect.Right - 18, y - 7), small, 10.5, FontWeight.Normal, rect.Width / 2, true);
    }
  }

  private static void DrawText(DrawingContext context, string value, Point origin, IBrush brush, double size, FontWeight weight, double maxWidth, bool alignRight)
  {
    var typeface = new Typeface(FontFamily.Default, FontStyle.Normal, weight);
    var text = new FormattedText(value, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, typeface, size, brush)
    {
      MaxTextWidth = maxWidth,
      MaxLineCount = 1,
      Trimming = TextTrimming.CharacterEllipsis,
    };
    // Right-aligned text is shifted left by its drawn width, capped at maxWidth, so trimmed text
    // still ends at the origin.
    var left = alignRight ? origin.X - Math.Min(text.Width, maxWidth) : origin.X;
    context.DrawText(text, new Point(left, origin.Y));
  }

  /// <summary>
  /// Finds the first pin with an exactly matching name and returns its row centre. DrawLink passes
  /// the source's outputs and the target's inputs.
  /// </summary>
  private static double PinY(NodeGraphNode node, IReadOnlyList<NodeGraphPin> pins, string name)
  {
    for (var index = 0; index < pins.Count; index++)
    {
      if (pins[index].Name == name)
        return RowY(node, index);
    }

    return node.Y + NodeGraphNode.HeaderHeight / 2; // unknown pin name: attach to the header rather than nowhere
  }

  private static double RowY(NodeGraphNode node, int index)
  {
    // Row centres sit below the header. With HeaderHeight 22, PinHeight 18 and index 1, this is Y
    // + 22 + 18 + 9 + 2.
    return node.Y + NodeGraphNode.HeaderHeight + index * NodeGraphNode.PinHeight + NodeGraphNode.PinHeight / 2 + 2;
  }

  /// <summary>
  /// The title is drawn near-black on a light header fill and white on a dark one, since the
  /// themes' header fills run from light (dark theme) to dark (light theme).
  /// </summary>
  private static IBrush HeaderText(IBrush header)
  {
    // Perceived brightness uses the 0.299/0.587/0.114 weights. Pure red (255,0,0) scores about 76,
    // so it gets white text. Brushes that are not solid always get the near-black text.
    return header is ISolidColorBrush { Color: var c } && 0.299 * c.R + 0.587 * c.G + 0.114 * c.B < 128
      ? Brushes.White
      : _headerText;
  }

  private IBrush KindBrush(NodeGraphKind kind)
  {
    // Any kind not listed falls back to the Brush.Faint resource.
    return kind switch
    {
      NodeGraphKind.Event => Brush("Brush.Conflict", Brushes.MediumPurple),
      NodeGraphKind.Function => Brush("Brush.CodeText", Brushes.SteelBlue),
      NodeGraphKind.Variable => Brush("Graph.Lane5", Brushes.Teal),
      _ => Brush("Brush.Faint", Brushes.Gray),
    };
  }

  private IBrush Brush(string key, IBrush fallback)
  {
    object? resource;
    // Accepts either a brush resource or a Color resource, wrapping a colour in a new immutable
    // brush. A missing key or any other resource type yields the fallback.
    return this.TryFindResource(key, ActualThemeVariant, out resource)
      ? resource switch
      {
        IBrush brush => brush,
        Color color => new ImmutableSolidColorBrush(color),
        _ => fallback,
      }
      : fallback;
  }
}
