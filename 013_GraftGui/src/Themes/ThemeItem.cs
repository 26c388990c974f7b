/*
 * Wraps a theme definition for a theme menu or preview. It builds four solid swatch brushes once,
 * at construction, and passes the id, name and description through from the definition.
 */
using Avalonia.Media;

namespace Graft.Gui.Themes;

/// <summary>A theme in the menu/preview, with precomputed swatch brushes.</summary>
public sealed class ThemeItem
{
    public ThemeItem(ThemeDefinition definition)
    {
        Definition = definition;
        SwatchBackground = new SolidColorBrush(definition.Colors["bg"]);
        // The surface swatch is painted with the chrome color, not surface. Each palette lookup
        // throws if the theme lacks that key.
        SwatchSurface = new SolidColorBrush(definition.Colors["chrome"]);
        SwatchAccent = new SolidColorBrush(definition.Colors["accent"]);
        SwatchBorder = new SolidColorBrush(definition.Colors["border"]);
    }

    public ThemeDefinition Definition { get; }
    public string Id => Definition.Id;
    public string Name => Definition.Name;
    public string Description => Definition.Description;

    public IBrush SwatchBackground { get; }
    public IBrush SwatchSurface { get; }
    public IBrush SwatchAccent { get; }
    public IBrush SwatchBorder { get; }
}
