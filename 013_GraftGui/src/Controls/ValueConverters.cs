/*
 * Both converters are one-way and expose a shared Instance; ConvertBack throws
 * NotSupportedException.
 */
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using System;
using System.Globalization;

namespace Graft.Gui.Controls;

// Lane index to theme brush, and a width to its half.
public sealed class LaneBrushConverter : IValueConverter
{
  public static LaneBrushConverter Instance { get; } = new();

  private const int LaneCount = 7;

  /// <summary>
  /// A non-int value, or no running application, yields UnsetValue. Otherwise the lane is reduced
  /// modulo 7, so lane 9 looks up Graph.Lane2 under the application's theme variant, or Default
  /// when that variant is null.
  /// </summary>
  public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
  {
    if (value is not int lane || Avalonia.Application.Current is not { } app)
      return AvaloniaProperty.UnsetValue;

    var key = "Graph.Lane" + (lane % LaneCount).ToString(CultureInfo.InvariantCulture);
    if (!app.TryGetResource(key, app.ActualThemeVariant ?? ThemeVariant.Default, out var resource))
      return AvaloniaProperty.UnsetValue; // keep the compiled fallback rather than painting black

    // A Color resource is wrapped in an immutable brush. Any other resource type is treated the
    // same as a missing key.
    return resource switch
    {
      IBrush brush => brush,
      Color color => new ImmutableSolidColorBrush(color),
      _ => AvaloniaProperty.UnsetValue,
    };
  }

  public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

public sealed class HalfConverter : IValueConverter
{
  public static readonly HalfConverter Instance = new();

  public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    => value is double width && !double.IsNaN(width) ? width / 2 : 0d;

  public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
