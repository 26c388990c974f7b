/*
 * Draws a text-art frame over a Border's content, either box-drawing rows with an optional title
 * notched into the top edge or rows of slashes. The frame kind is read from the Frame property.
 * FrameBorder adds a FrameLayer overlay among its visual children and sizes it to the whole
 * border, and the overlay's Render calls DrawFrame with the shape it kept from its previous
 * render. Kinds starting with "slash" are laid out by SlashRows and painted by DrawSlashes. Other
 * kinds are built as row strings by Shape, then drawn cell by cell as BoxGlyphs vector pieces or
 * font characters. Changes to the four frame properties invalidate the overlay so it repaints.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Graft.Sdk.Ui.Controls;

public class FrameBorder : Border
{
    /// <summary>
    /// Registered as attached on Control, so any control can hold a value. The empty default makes
    /// DrawFrame draw nothing.
    /// </summary>
    public static readonly AttachedProperty<string> FrameProperty =
        AvaloniaProperty.RegisterAttached<FrameBorder, Control, string>("Frame", string.Empty);

    public static readonly StyledProperty<string?> TitleProperty =
        AvaloniaProperty.Register<FrameBorder, string?>(nameof(Title));

    public static readonly StyledProperty<IBrush?> FrameBrushProperty =
        AvaloniaProperty.Register<FrameBorder, IBrush?>(nameof(FrameBrush));

    public static readonly StyledProperty<IBrush?> TitleBrushProperty =
        AvaloniaProperty.Register<FrameBorder, IBrush?>(nameof(TitleBrush));

    /// <summary>
    /// Font size for frame characters and the title, used by Text; slash stripes use SlashFontSize
    /// instead.
    /// </summary>
    private const double FontSize = 13;

    private const double SlashFontSize = 11;

    /// <summary>
    /// Width, in slash cells, of the slash-left and slash-right stripes.
    /// </summary>
    private const int SlashColumns = 3;

    private readonly FrameLayer _layer;

    public FrameBorder()
    {
        _layer = new FrameLayer(this);
        // Added as a visual child beside the content rather than as Child, so MeasureOverride and
        // ArrangeOverride must size it themselves.
        VisualChildren.Add(_layer);
    }

    public string Frame
    {
        get => GetValue(FrameProperty);
        set => SetValue(FrameProperty, value);
    }

    public string? Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public IBrush? FrameBrush
    {
        get => GetValue(FrameBrushProperty);
        set => SetValue(FrameBrushProperty, value);
    }

    public IBrush? TitleBrush
    {
        get => GetValue(TitleBrushProperty);
        set => SetValue(TitleBrushProperty, value);
    }

    /// <summary>
    /// Makes Border's styles and theme apply to this control.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(Border);

    public static string GetFrame(Control control) => control.GetValue(FrameProperty);

    public static void SetFrame(Control control, string value) => control.SetValue(FrameProperty, value);

    /// <summary>
    /// Builds one frame of the named kind (<c>box</c>, <c>round</c>, <c>heavy</c>,
    /// <c>double</c>, <c>plus</c>, <c>eq</c>, <c>hash</c>, <c>at</c>, <c>colon</c>
    /// or <c>dot</c>) exactly <paramref name="columns"/> columns wide, optionally
    /// notched with <paramref name="title"/>. Returns null for an unknown kind or
    /// fewer than four columns.
    /// </summary>
    public static FrameShape? Shape(string frame, string? title, int columns)
    {
        if (columns < 4)
            return null;

        // A whitespace-only title counts as no title, and a real one is trimmed, so the title
        // cells match the trimmed text DrawFrame paints.
        var label = string.IsNullOrWhiteSpace(title) ? null : title.Trim();

        FrameShape Build(
            string topStart,
            char top,
            char topEnd,
            char side,
            string bottomStart,
            char bottom,
            char bottomEnd,
            string open,
            string close)
        {
            // For "box", title "Log" and 12 columns, topRow is "┌─┤ Log ├", the title starts at
            // column 4, and Fill pads it to "┌─┤ Log ├──┐".
            var topRow = label is null ? topStart : topStart + open + label + close;
            var titleStart = label is null ? -1 : topStart.Length + open.Length;
            // Clamps the title so it stops before the last column, which holds the corner. With 6
            // columns the start is 4, so only min(3, 6-1-4) = 1 character of "Log" fits.
            var titleLength = label is null
                ? 0
                : Math.Max(0, Math.Min(label.Length, columns - 1 - titleStart));

            // A title with no room left gets start -1, which makes DrawFrame skip the title text.
            return new FrameShape(
                Fill(topRow, top, topEnd),
                side,
                Fill(bottomStart, bottom, bottomEnd),
                titleLength > 0 ? titleStart : -1,
                titleLength);
        }

        // Pads a row start to the frame width: horizontal line characters in
        // the middle, the corner at the far end.
        string Fill(string start, char line, char corner)
        {
            // Cuts an over-long start to columns-1 characters, so every row is exactly columns
            // long and the corner always lands in the last column.
            var head = start.Length > columns - 1 ? start[..(columns - 1)] : start;

            return head + new string(line, columns - 1 - head.Length) + corner;
        }

        // Slash kinds and any unknown name fall to null here; DrawFrame routes slash kinds
        // elsewhere before calling this.
        return frame switch
        {
            "box" => Build("┌─", '─', '┐', '│', "└", '─', '┘', "┤ ", " ├"),
            "round" => Build("╭─", '─', '╮', '│', "╰", '─', '╯', "┤ ", " ├"),
            "heavy" => Build("┏━", '━', '┓', '┃', "┗", '━', '┛', "┫ ", " ┣"),
            "double" => Build("╔═", '═', '╗', '║', "╚", '═', '╝', "╣ ", " ╠"),
            "plus" => Build("+-", '-', '+', '|', "+", '-', '+', "[ ", " ]"),
            "eq" => Build("+=", '=', '+', '|', "+", '=', '+', "[ ", " ]"),
            "hash" => Build("##", '#', '#', '#', "#", '#', '#', " ", " "),
            "at" => Build("@@", '@', '@', '@', "@", '@', '@', " ", " "),
            "colon" => Build("::", ':', ':', ':', ":", ':', ':', " ", " "),
            // A dotted frame with apostrophes at the bottom corners.
            "dot" => Build("..", '.', '.', ':', "'", '.', '\'', " ", " "),
            _ => null,
        };
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        // Only these properties repaint the overlay. Size changes reach it through the arrange
        // pass.
        if (change.Property == FrameProperty
            || change.Property == TitleProperty
            || change.Property == FrameBrushProperty
            || change.Property == TitleBrushProperty)
        {
            // The null check covers a change notification arriving before the constructor has
            // assigned _layer.
            _layer?.InvalidateVisual();
        }
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var result = base.ArrangeOverride(finalSize);

        // Arranges the overlay over the whole border area, after the content is arranged.
        _layer.Arrange(new Rect(result));

        return result;
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // The overlay's desired size is ignored. The border's own measure decides the result.
        _layer.Measure(availableSize);

        return base.MeasureOverride(availableSize);
    }

    /// <summary>
    /// Returns the shape used, for the caller to cache, or null when nothing box-like was drawn,
    /// which clears that cache.
    /// </summary>
    private FrameShape? DrawFrame(DrawingContext context, Size size, FrameShape? cachedShape)
    {
        var frame = Frame;

        if (string.IsNullOrEmpty(frame))
            return null;

        if (frame.StartsWith("slash", StringComparison.Ordinal))
        {
            DrawSlashes(context, size, frame);

            return null;
        }

        // Falls back from the explicit brush, to the theme resource, to gray. The title falls back
        // further to the frame brush.
        var brush = FrameBrush ?? Resource("Brush.BorderStrong") ?? Brushes.Gray;
        var titleBrush = TitleBrush ?? Resource("Brush.Heading") ?? brush;

        var typeface = new Typeface(
            this.TryFindResource("Font.Mono", ActualThemeVariant, out var value) && value is FontFamily family
                ? family
                : FontFamily.Default);

        // Measures one "M" in the mono font as the cell size. The Max(1, …) keeps the column
        // division and row steps from hitting zero.
        var measure = Text("M", typeface, brush);
        var cellWidth = Math.Max(1, measure.WidthIncludingTrailingWhitespace);
        var cellHeight = Math.Max(1, Math.Round(measure.Height));

        // A width of 200 with 7.8-wide cells gives 25 columns.
        var columns = (int)Math.Floor(size.Width / cellWidth);

        // There must be room for four columns and for separate top and bottom rows.
        if (columns < 4 || size.Height < 2 * cellHeight)
            return null;

        // Reuses the cached shape only when kind, title and column count all match. Otherwise the
        // rows are rebuilt.
        var shape = cachedShape is not null && cachedShape.Matches(frame, Title, columns)
            ? cachedShape
            : Shape(frame, Title, columns);

        if (shape is null)
            return null;

        // Shape leaves the key fields at their defaults, so they are stamped here to let the next
        // Matches succeed.
        shape = shape with { Frame = frame, Title = Title, Columns = columns };

        // Spreads leftover width across the columns, so the last cell meets the right edge: 200 /
        // 25 gives steps of 8, not 7.8.
        var stepX = size.Width / columns;
        var bottomY = size.Height - cellHeight;

        // Characters that BoxGlyphs handles are drawn as vector geometry; every
        // other character goes through the font renderer.
        var glyphs = new Dictionary<char, FormattedText>();

        void DrawRow(string row, double y, int skipStart, int skipLength)
        {
            for (var column = 0; column < row.Length; column++)
            {
                // Skips the title cells so the row characters don't paint under the title, which
                // is drawn in its own brush and weight. A start of -1 with length 0 skips nothing.
                if (column >= skipStart && column < skipStart + skipLength)
                    continue;

                var x = column * stepX;

                if (BoxGlyphs.IsDrawn(row[column]))
                    BoxGlyphs.Draw(context, row[column], new Rect(x, y, stepX, cellHeight), brush);
                else if (row[column] != ' ')
                    DrawChar(row[column], x, y);
            }
        }

        void DrawChar(char c, double x, double y)
        {
            if (!glyphs.TryGetValue(c, out var text))
            {
                text = Text(c.ToString(), typeface, brush);
                glyphs[c] = text;
            }

            // Centres each character horizontally in its cell and caches its text per character
            // for this render.
            context.DrawText(text, new Point(x + (stepX - text.WidthIncludingTrailingWhitespace) / 2, y));
        }

        DrawRow(shape.Top, 0, shape.TitleStart, shape.TitleLength);
        DrawRow(shape.Bottom, bottomY, -1, 0);

        // Vector sides are drawn as one piece per side, spanning from below the top row to the top
        // of the bottom row.
        if (BoxGlyphs.IsDrawn(shape.Side))
        {
            // One vector piece down each side, between the top and bottom rows.
            var rail = new Rect(0, cellHeight, stepX, bottomY - cellHeight);

            BoxGlyphs.Draw(context, shape.Side, rail, brush);
            BoxGlyphs.Draw(context, shape.Side, rail.WithX(size.Width - stepX), brush);
        }
        else
        {
            // Font sides are stacked one cell at a time. The last one may overlap the bottom row
            // by up to a quarter cell. With cells of 16 and bottomY 92, a character still goes at
            // y 80, since 96 ≤ 96.
            for (var y = cellHeight; y + cellHeight <= bottomY + cellHeight / 4; y += cellHeight)
            {
                DrawChar(shape.Side, 0, y);
                DrawChar(shape.Side, size.Width - stepX, y);
            }
        }

        if (shape.TitleStart >= 0 && Title is { } titleText)
        {
            // TitleLength never exceeds the trimmed title's length, so this slice stays in range.
            var label = titleText.Trim()[..shape.TitleLength];

            context.DrawText(
                Text(label, typeface, titleBrush, FontWeight.SemiBold),
                new Point(shape.TitleStart * stepX, 0));
        }

        return shape;
    }

    /// <summary>
    /// Where the slash runs sit for one slash frame, in DIPs from the top-left.
    /// Kept apart from the drawing, like <see cref="Shape"/>, because it is a
    /// pure function of the frame kind and the surface size.
    /// </summary>
    public static IReadOnlyList<(double X, double Y, string Text)> SlashRows(
        string frame,
        double width,
        double height,
        double cellWidth,
        double cellHeight)
    {
        // Returns an empty list, so nothing is drawn, for non-positive cells, a surface narrower
        // than one cell, or an unrecognised slash kind.
        var rows = new List<(double X, double Y, string Text)>();

        if (cellWidth <= 0 || cellHeight <= 0 || width < cellWidth)
            return rows;

        var columns = (int)Math.Floor(width / cellWidth);
        // Side stripes are a short run of slashes on every row.
        var sideRun = new string('/', SlashColumns);

        switch (frame)
        {
            case "slash-top":
                rows.Add((0, 0, new string('/', columns)));
                break;
            case "slash-bottom":
                // Bottom stripe sits one cell above the lower edge, clamped to 0 when the surface
                // is shorter than a cell.
                rows.Add((0, Math.Max(0, height - cellHeight), new string('/', columns)));
                break;
            case "slash-right":
            case "slash-left":
                // The same run on every row, against the chosen edge.
                var x = frame == "slash-left" ? 0 : Math.Max(0, width - SlashColumns * cellWidth);

                // Only whole rows that fit inside the height are added.
                for (double y = 0; y + cellHeight <= height; y += cellHeight)
                    rows.Add((x, y, sideRun));
                break;
            // When the surface is shorter than one cell, a single row is centred vertically and
            // spills evenly over both edges. A height of 10 with cells of 14 puts it at y = -2.
            case "slash" when height < cellHeight:
                rows.Add((0, (height - cellHeight) / 2, new string('/', columns)));
                break;
            case "slash":
                for (double y = 0; y + cellHeight <= height; y += cellHeight)
                    rows.Add((0, y, new string('/', columns)));
                break;
        }

        return rows;
    }

    /// <summary>
    /// Paints the decorative stripes. The row layout comes from
    /// <see cref="SlashRows"/>; here they are just drawn, in the muted border
    /// color and in the same mono faces the frames themselves use.
    /// </summary>
    private void DrawSlashes(DrawingContext context, Size size, string frame)
    {
        // Slashes use a different fallback chain than frames: Brush.Border, then dim gray.
        var brush = FrameBrush ?? Resource("Brush.Border") ?? Brushes.DimGray;

        var typeface = new Typeface(
            this.TryFindResource("Font.Mono", ActualThemeVariant, out var value) && value is FontFamily family
                ? family
                : FontFamily.Default);

        var measure = new FormattedText(
            "/",
            CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            typeface,
            SlashFontSize,
            brush);
        // These cell sizes are not clamped; SlashRows returns no rows when either is zero or
        // negative.
        var cellWidth = measure.WidthIncludingTrailingWhitespace;
        var cellHeight = Math.Round(measure.Height);

        foreach (var (x, y, row) in SlashRows(frame, size.Width, size.Height, cellWidth, cellHeight))
        {
            context.DrawText(
                new FormattedText(
                    row,
                    CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    typeface,
                    SlashFontSize,
                    brush),
                new Point(x, y));
        }
    }

    /// <summary>
    /// Gives null when the key is missing or the resource is not a brush, so the callers' fallbacks
    /// apply.
    /// </summary>
    private IBrush? Resource(string key) =>
        this.TryFindResource(key, ActualThemeVariant, out var value) ? value as IBrush : null;

    /// <summary>
    /// Keeps the family of the given typeface but replaces style and weight; only the title passes
    /// SemiBold.
    /// </summary>
    private static FormattedText Text(string text, Typeface typeface, IBrush brush, FontWeight weight = FontWeight.Normal) =>
        new(
            text,
            CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            new Typeface(typeface.FontFamily, FontStyle.Normal, weight),
            FontSize,
            brush);

    /// <summary>
    /// Overlay that renders the frame above the border's content.
    /// </summary>
    private sealed class FrameLayer : Control
    {
        private readonly FrameBorder _owner;

        private FrameShape? _shape;

        public FrameLayer(FrameBorder owner)
        {
            _owner = owner;
            // Keeps the frame on top of sibling visuals.
            ZIndex = int.MaxValue;
            // Lets clicks and hover pass through the frame to the content beneath.
            IsHitTestVisible = false;
        }

        public override void Render(DrawingContext context)
        {
            // Passes in the last shape and stores whatever comes back, so a null result drops the
            // cache.
            _shape = _owner.DrawFrame(context, Bounds.Size, _shape);
        }
    }
}

/// <summary>
/// One fully drawn frame: the top and bottom rows with the title already worked
/// in, and the character repeated down each side.
/// </summary>
public sealed record FrameShape(
    string Top,
    char Side,
    string Bottom,
    int TitleStart = -1,
    int TitleLength = 0)
{
    /// <summary>
    /// Frame, Title and Columns are the cache key read by Matches. They are set by DrawFrame, not
    /// by Shape.
    /// </summary>
    public string Frame { get; init; } = string.Empty;

    public string? Title { get; init; }

    public int Columns { get; init; }

    /// <summary>
    /// The strings are compared with ordinal equality, so a title that differs only in surrounding
    /// spaces counts as a mismatch and the shape is rebuilt.
    /// </summary>
    public bool Matches(string frame, string? title, int columns) =>
        Frame == frame && Title == title && Columns == columns;
}
