namespace Graft.Sdk.Ui.Controls;

using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;

/// <summary>
/// The ruling lines of the box-drawing set, drawn rather than shaped for the same reason
/// as the Braille set: a shaper is permitted to synthesise box-drawing for any face, so
/// the same glyph with the same metrics diverges by deployment environment, and the shared location grid is
/// where that error surfaces. Every line here reaches every
/// side of its cell along the same scan, so the lines an adjacent cell draws meet
/// regardless of the cell's width, which no font guarantees. The set is the sharp rules
/// and corners in their light, heavy and double weights, which is what Unicode dressed a
/// terminal's tree and frames in; the mixed and dashed corners, the diagonals and the
/// block characters are still shaped.
/// </summary>
public static class BoxGlyphs
{

	/// <summary>
	/// The ruling lines of each drawn glyph, one bit per side and the weight in levels: 1
	/// light, 2 heavy, 3 double, 4 rounded, the rounded corners being the one curved set.
	/// </summary>
	private static readonly Dictionary<char, (bool Up, bool Down, bool Left, bool Right, int Weight)> _lines = new()
	{
		['─'] = (false, false, true, true, 1),
		['│'] = (true, true, false, false, 1),
		['┌'] = (false, true, false, true, 1),
		['┐'] = (false, true, true, false, 1),
		['└'] = (true, false, false, true, 1),
		['┘'] = (true, false, true, false, 1),
		['├'] = (true, true, false, true, 1),
		['┤'] = (true, true, true, false, 1),
		['┬'] = (false, true, true, true, 1),
		['┴'] = (true, false, true, true, 1),
		['┼'] = (true, true, true, true, 1),
		['━'] = (false, false, true, true, 2),
		['┃'] = (true, true, false, false, 2),
		['┏'] = (false, true, false, true, 2),
		['┓'] = (false, true, true, false, 2),
		['┗'] = (true, false, false, true, 2),
		['┛'] = (true, false, true, false, 2),
		['┣'] = (true, true, false, true, 2),
		['┫'] = (true, true, true, false, 2),
		['═'] = (false, false, true, true, 3),
		['║'] = (true, true, false, false, 3),
		['╔'] = (false, true, false, true, 3),
		['╗'] = (false, true, true, false, 3),
		['╚'] = (true, false, false, true, 3),
		['╝'] = (true, false, true, false, 3),
		['╠'] = (true, true, false, true, 3),
		['╣'] = (true, true, true, false, 3),
		['╭'] = (false, true, false, true, 4),
		['╮'] = (false, true, true, false, 4),
		['╰'] = (true, false, false, true, 4),
		['╯'] = (true, false, true, false, 4),
	};

	/// <summary>
	/// Whether the character is drawn here rather than shaped.
	/// </summary>
	public static bool IsDrawn(char c) => _lines.ContainsKey(c);

	/// <summary>
	/// Draws one character's lines across its cell, from the centre of the cell to each
	/// side it rules, out to the cell's own edge.
	/// </summary>
	public static void Draw(DrawingContext context, char c, Rect cell, IBrush brush)
	{
		// Characters outside the table draw nothing, so a caller should check IsDrawn and shape
		// the rest.
		if (!_lines.TryGetValue(c, out (bool Up, bool Down, bool Left, bool Right, int Weight) line))
		{
			return;
		}
		// The centre is floored to a whole pixel so every fill starts on a device pixel; in a
		// 9-wide cell at X 0 the centre is Floor(4.5) = 4.
		double x = System.Math.Floor(cell.X + (cell.Width / 2));
		double y = System.Math.Floor(cell.Y + (cell.Height / 2));
		switch (line.Weight)
		{
			case 3:
				DrawDouble(context, cell, x, y, line, brush);
				return;
			case 4:
				DrawRound(context, cell, x, y, line, brush);
				return;
		}
		// Only weights 1 and 2 reach here, since 3 and 4 have already returned; heavy is two
		// pixels wide and starts one pixel before the centre.
		int weight = line.Weight == 2 ? 2 : 1;
		int offset = weight == 2 ? 1 : 0;
		if (line.Up)
		{
			// The extra pixel carries the stub onto the centre row, so a corner's vertical and
			// horizontal stubs overlap there instead of leaving a notch.
			Fill(context, brush, x - offset, cell.Y, weight, y - cell.Y + 1);
		}
		if (line.Down)
		{
			// Starting at y - offset makes a heavy stub cover both rows of the heavy horizontal,
			// so tees and crosses join without a gap.
			Fill(context, brush, x - offset, y - offset, weight, (cell.Bottom - y) + offset);
		}
		if (line.Left)
		{
			Fill(context, brush, cell.X, y - offset, (x - cell.X) + 1, weight);
		}
		if (line.Right)
		{
			Fill(context, brush, x - offset, y - offset, (cell.Right - x) + offset, weight);
		}
	}

	/// <summary>
	/// Draws a double line, which shapes drew by joining each of its two lines to the
	/// cell's edge on its own, because the font's double sits off centre and a line that
	/// reached the centre would run past the corner of the square it crosses.
	/// </summary>
	private static void DrawDouble(DrawingContext context, Rect cell, double x, double y, (bool Up, bool Down, bool Left, bool Right, int Weight) line, IBrush brush)
	{
		// The two strands sit two pixels either side of the centre, so a double line is five
		// pixels across, strand to strand, in any cell.
		const double gap = 2d;
		double left = x - gap;
		double right = x + gap;
		double top = y - gap;
		double bottom = y + gap;
		// Straight doubles run both strands across the whole cell, so neighbouring cells' strands
		// meet at the same columns or rows.
		bool down = line.Up && line.Down && !line.Left && !line.Right;
		bool across = line.Left && line.Right && !line.Up && !line.Down;
		if (down)
		{
			Fill(context, brush, left, cell.Y, 1, cell.Height);
			Fill(context, brush, right, cell.Y, 1, cell.Height);
			return;
		}
		if (across)
		{
			Fill(context, brush, cell.X, top, cell.Width, 1);
			Fill(context, brush, cell.X, bottom, cell.Width, 1);
			return;
		}
		if (line.Down && line.Right && !line.Up && !line.Left)
		{
			// In a corner the outer strand turns at the far offsets and the inner one at the near
			// offsets, so the two strands nest without crossing.
			Corner(left, top, right, bottom, toBottom: true, toRight: true);
			return;
		}
		if (line.Down && line.Left && !line.Up && !line.Right)
		{
			Corner(right, top, left, bottom, toBottom: true, toRight: false);
			return;
		}
		if (line.Up && line.Right && !line.Down && !line.Left)
		{
			Corner(left, bottom, right, top, toBottom: false, toRight: true);
			return;
		}
		if (line.Up && line.Left && !line.Down && !line.Right)
		{
			Corner(right, bottom, left, top, toBottom: false, toRight: false);
			return;
		}
		// What is left are the tees: the strand on the side away from the branch runs unbroken,
		// and the other is cut between top and bottom to let the branch through.
		double vertical = line.Right ? left : right;
		Fill(context, brush, vertical, cell.Y, 1, cell.Height);
		double beyond = line.Right ? right : left;
		// The +1 makes the upper piece reach down onto the row of the top branch strand, so the
		// join has no one-pixel gap.
		Fill(context, brush, beyond, cell.Y, 1, (top - cell.Y) + 1);
		Fill(context, brush, beyond, bottom, 1, cell.Bottom - bottom);
		if (line.Right)
		{
			Fill(context, brush, right, top, cell.Right - right, 1);
			Fill(context, brush, right, bottom, cell.Right - right, 1);
			return;
		}
		Fill(context, brush, cell.X, top, (left - cell.X) + 1, 1);
		Fill(context, brush, cell.X, bottom, (left - cell.X) + 1, 1);

		// Draws one corner of a double line, joined to its edges each on its own as the
		// whole glyph is.
		void Corner(double outerX, double outerY, double innerX, double innerY, bool toBottom, bool toRight)
		{
			VerticalTo(outerX, outerY, toBottom);
			HorizontalTo(outerX, outerY, toRight);
			VerticalTo(innerX, innerY, toBottom);
			HorizontalTo(innerX, innerY, toRight);
		}

		void VerticalTo(double vx, double from, bool toBottom)
		{
			if (toBottom)
			{
				Fill(context, brush, vx, from, 1, cell.Bottom - from);
			}
			else
			{
				// Pieces running up or left add one pixel so they cover the pixel they end on,
				// meeting the piece drawn from that point the other way.
				Fill(context, brush, vx, cell.Y, 1, (from - cell.Y) + 1);
			}
		}

		void HorizontalTo(double from, double hy, bool toRight)
		{
			if (toRight)
			{
				Fill(context, brush, from, hy, cell.Right - from, 1);
			}
			else
			{
				Fill(context, brush, cell.X, hy, (from - cell.X) + 1, 1);
			}
		}
	}

	/// <summary>
	/// Draws a rounded corner as an arc from the midpoint of one side to the midpoint of
	/// the other, with the cell's edges as the tangents, which is the glyph's whole shape.
	/// </summary>
	private static void DrawRound(DrawingContext context, Rect cell, double x, double y, (bool Up, bool Down, bool Left, bool Right, int Weight) line, IBrush brush)
	{
		// The radius is half the shorter side less one, but never below 2, so the arc stays inside
		// small cells and does not collapse in tiny ones.
		double radius = System.Math.Max(2d, (System.Math.Min(cell.Width, cell.Height) / 2d) - 1d);
		double startY = line.Down ? cell.Bottom : cell.Y;
		double endX = line.Right ? cell.Right : cell.X;
		// Adding 0.5 puts the one-pixel pen on the centre of the pixel column and row, so the
		// stroke lines up with the filled light lines of neighbouring cells.
		Point start = new(x + 0.5d, line.Down ? y + radius : y - radius);
		Point end = new(line.Right ? x + radius : x - radius, y + 0.5d);
		StreamGeometry geometry = new();
		using (StreamGeometryContext geo = geometry.Open())
		{
			geo.BeginFigure(new Point(x + 0.5d, startY), false);
			geo.LineTo(start);
			// The sweep turns on whether the corner opens down and right together, so each of the
			// four corners bends toward its two sides.
			var sweep = line.Down == line.Right ? SweepDirection.Clockwise : SweepDirection.CounterClockwise;
			geo.ArcTo(end, new Size(radius, radius), 0d, false, sweep);
			geo.LineTo(new Point(endX, y + 0.5d));
			geo.EndFigure(false);
		}
		context.DrawGeometry(null, new Pen(brush, 1d), geometry);
	}

	/// <summary>
	/// Only positive sizes are filled, so a step whose span works out to zero or less, such as an
	/// edge landing on the centre, draws nothing rather than a degenerate rectangle.
	/// </summary>
	private static void Fill(DrawingContext context, IBrush brush, double x, double y, double width, double height)
	{
		if (width > 0d && height > 0d)
		{
			context.FillRectangle(brush, new Rect(x, y, width, height));
		}
	}
}
