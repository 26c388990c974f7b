using Avalonia.Media;

namespace Graft.Gui.Themes;

/// <summary>
/// A GUI theme. <see cref="Colors"/> holds the theme's semantic colors
/// (<c>bg</c>, <c>chrome</c>, <c>surface</c>, <c>text</c>, <c>textDim</c>, <c>faint</c>,
/// <c>frame</c>, <c>frameHover</c>, <c>frameActive</c>, <c>selected</c>, <c>hover</c>, <c>accent</c>,
/// <c>accentFg</c>, <c>border</c>, <c>added</c>, <c>removed</c>, <c>changed</c>, <c>conflict</c>,
/// <c>warning</c>, <c>error</c>, <c>success</c>, <c>info</c>, and the lane/graph palette
/// <c>lane1</c>–<c>lane6</c>) from which the full surface of shared resources is derived.
/// <see cref="Rounding"/> scales corner radii (0 = square, 1 = the default look).
/// <see cref="Glow"/> adds an accent halo.
/// </summary>
public sealed record ThemeDefinition(
    string Id,
    int Order,
    string Name,
    string Description,
    bool IsDark,
    double Rounding,
    bool Glow,
    IReadOnlyDictionary<string, Color> Colors,
    string Style = ThemeDefinition.DefaultStyle)
{
    /// <summary>Default chrome style.</summary>
    public const string DefaultStyle = "default";

    /// <summary>CLI-shell style.</summary>
    public const string CliStyle = "cli";

    /// <summary>True when this theme uses the CLI shell presentation.</summary>
    public bool IsCli => string.Equals(Style, CliStyle, StringComparison.Ordinal);
}
