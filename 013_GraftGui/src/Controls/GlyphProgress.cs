/*
 * Draws a text-style progress bar out of monospace glyphs. In determinate mode it shows a
 * bracketed row of full and light-shade cells followed by a rounded percentage. In indeterminate
 * mode it shows a spinner glyph and a shaded runner that bounces across the row. Bar builds the
 * cell string on its own, so Render only works out how many cells fit and which brush paints each
 * piece. One shared DispatcherTimer advances a static frame counter and repaints every registered
 * control. A control joins that set while it is indeterminate and attached, and leaves on detach
 * or when the flag clears.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Graft.Gui.Controls;

public sealed class GlyphProgress : Control
{
  public static readonly StyledProperty<double> PercentProperty = AvaloniaProperty.Register<GlyphProgress, double>(nameof(GlyphProgress.Percent));
  public static readonly StyledProperty<bool> IsIndeterminateProperty = AvaloniaProperty.Register<GlyphProgress, bool>(nameof(GlyphProgress.IsIndeterminate));
  public static readonly StyledProperty<IBrush?> BarBrushProperty = AvaloniaProperty.Register<GlyphProgress, IBrush?>(nameof(GlyphProgress.BarBrush));
  public static readonly StyledProperty<IBrush?> TrackBrushProperty = AvaloniaProperty.Register<GlyphProgress, IBrush?>(nameof(GlyphProgress.TrackBrush));

  private const double FontSize = 12;
  private const string Spinner = "⠋⠙⠹⠸⠼⠴⠦⠧⠇⠏";
  private const string Runner = "░▒▓█▓▒░";

  /// <summary>
  /// Controls that are currently animating. A repeated Add or Remove reports no change, and Run
  /// uses that to return early.
  /// </summary>
  private static readonly HashSet<GlyphProgress> _running = [];
  private static DispatcherTimer? _timer;
  /// <summary>
  /// One frame counter for all instances, so every spinner and runner moves in step.
  /// </summary>
  private static int _frame;

  static GlyphProgress()
  {
    AffectsRender<GlyphProgress>(PercentProperty, IsIndeterminateProperty, BarBrushProperty, TrackBrushProperty);
    // Hit testing is off by default, so the control takes no pointer input of its own.
    IsHitTestVisibleProperty.OverrideDefaultValue<GlyphProgress>(false);
  }

  public double Percent
  {
    get => GetValue(PercentProperty);
    set => SetValue(PercentProperty, value);
  }

  public bool IsIndeterminate
  {
    get => GetValue(IsIndeterminateProperty);
    set => SetValue(IsIndeterminateProperty, value);
  }

  public IBrush? BarBrush
  {
    get => GetValue(BarBrushProperty);
    set => SetValue(BarBrushProperty, value);
  }

  public IBrush? TrackBrush
  {
    get => GetValue(TrackBrushProperty);
    set => SetValue(TrackBrushProperty, value);
  }

  /// <summary>
  /// In determinate mode the percent is clamped to 0–100, scaled to the cell count and rounded half
  /// away from zero. For example, 10 cells at 45% gives 4.5, which rounds to 5 full blocks followed
  /// by 5 light-shade cells.
  /// </summary>
  public static string Bar(int cells, double percent, bool indeterminate, int frame)
  {
    if (cells <= 0)
      return string.Empty;

    if (!indeterminate)
    {
      var filled = (int)Math.Round(Math.Clamp(percent, 0, 100) / 100 * cells, MidpointRounding.AwayFromZero);
      return new string('█', filled) + new string('░', cells - filled);
    }

    // The runner travels over a cycle of cells plus its own length and then back, because the
    // frame is taken modulo twice the cycle. With 10 cells the cycle is 17. Frame 20 gives
    // position 20, folded to 34−20=14, so start is 7 and only indices 7–9 fall inside the row.
    // Frame 0 gives start −7, which puts the runner wholly off the left edge.
    var cycle = Math.Max(1, cells + Runner.Length);
    var position = frame % (2 * cycle);
    var start = (position < cycle ? position : 2 * cycle - position) - Runner.Length;
    var characters = new char[cells];
    Array.Fill(characters, ' ');

    // Runner characters that land outside 0..cells−1 are dropped, so the runner slides in and out
    // at both edges.
    for (var i = 0; i < Runner.Length; i++)
    {
      var index = start + i;
      if (index >= 0 && index < cells)
        characters[index] = Runner[i];
    }

    return new string(characters);
  }

  protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
  {
    base.OnPropertyChanged(change);

    if (change.Property == IsIndeterminateProperty)
      UpdateTimer();
  }

  protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
  {
    base.OnAttachedToVisualTree(e);
    UpdateTimer();
  }

  protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
  {
    base.OnDetachedFromVisualTree(e);
    Run(false);
  }

  protected override Size MeasureOverride(Size availableSize)
  {
    var cell = Text("M", Brushes.Gray);
    // Height is one monospace line. Width is whatever is offered, or 24 'M' widths when the width
    // is unconstrained.
    return new Size(double.IsInfinity(availableSize.Width) ? cell.Width * 24 : availableSize.Width, cell.Height);
  }

  public override void Render(DrawingContext context)
  {
    base.Render(context);

    // An explicit brush wins, then the theme resource, then a fixed colour.
    var bar = BarBrush ?? Resource("Brush.Accent") ?? Brushes.White;
    var track = TrackBrush ?? Resource("Brush.TextDim") ?? Brushes.Gray;
    // All layout assumes every glyph takes the width of 'M'. A zero width draws nothing, which
    // also avoids dividing by zero.
    var cell = Text("M", track).WidthIncludingTrailingWhitespace;
    if (cell <= 0)
      return;

    // The spinner glyph is picked by the frame modulo the spinner string's length.
    var prefix = IsIndeterminate ? Spinner[_frame % Spinner.Length] + " [" : "[";
    var suffix = IsIndeterminate ? "]" : "] " + Math.Round(Math.Clamp(Percent, 0, 100)).ToString(CultureInfo.InvariantCulture) + "%";
    // Cells are the whole columns that fit, minus the prefix and suffix. For example, width 300
    // with a cell of 7.2 gives 41 columns; at 42%, the prefix "[" and suffix "] 42%" leave 35
    // cells.
    var cells = (int)Math.Floor(Bounds.Width / cell) - prefix.Length - suffix.Length;
    // Below three cells nothing is drawn at all, not even the brackets.
    if (cells < 3)
      return;

    var glyphs = Bar(cells, Percent, IsIndeterminate, _frame);
    context.DrawText(Text(prefix, track), new Point(0, 0));
    var x = prefix.Length * cell;

    if (IsIndeterminate)
    {
      context.DrawText(Text(glyphs, bar), new Point(x, 0));
    }
    else
    {
      // Trimming the trailing light-shade cells leaves the filled run, which is drawn in the bar
      // brush. The remaining cells follow in the track brush, offset by the filled count.
      var filled = glyphs.TrimEnd('░');
      context.DrawText(Text(filled, bar), new Point(x, 0));
      context.DrawText(Text(glyphs[filled.Length..], track), new Point(x + filled.Length * cell, 0));
    }

    // The suffix is placed by cell count, not by the measured width of the drawn glyphs.
    context.DrawText(Text(suffix, track), new Point(x + cells * cell, 0));
  }

  private void UpdateTimer()
  {
    Run(IsIndeterminate && VisualRoot is not null);
  }

  private void Run(bool on)
  {
    if (on ? !_running.Add(this) : !_running.Remove(this))
      return;

    // The timer is created on the first real membership change and kept afterwards. Each tick
    // repaints only controls that are effectively visible; hidden ones stay registered but are
    // skipped.
    _timer ??= new DispatcherTimer(TimeSpan.FromMilliseconds(90), DispatcherPriority.Render, (_, _) =>
    {
      _frame++;

      foreach (var item in _running)
      {
        if (item.IsEffectivelyVisible)
          item.InvalidateVisual();
      }
    });

    if (_running.Count > 0)
      _timer.Start();
    else
      _timer.Stop();
  }

  /// <summary>
  /// Returns null when the key is missing or is not a brush, so the caller's ?? chain falls
  /// through.
  /// </summary>
  private IBrush? Resource(string key)
  {
    return this.TryFindResource(key, ActualThemeVariant, out var value) && value is IBrush resource ? resource : null;
  }

  /// <summary>
  /// Uses the Font.Mono resource when it is a FontFamily, otherwise the default font. The cell
  /// arithmetic in Render relies on equal glyph widths.
  /// </summary>
  private FormattedText Text(string text, IBrush brush)
  {
    return new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
      new Typeface(this.TryFindResource("Font.Mono", ActualThemeVariant, out var value) && value is FontFamily family ? family : FontFamily.Default),
      FontSize, brush);
  }
}
