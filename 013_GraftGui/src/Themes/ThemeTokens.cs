namespace Graft.Gui.Themes;

/// <summary>The colour slots of a theme.</summary>
public static class ThemeTokens
{
    /// <summary>Pascal-case resource key of a token.</summary>
    public static string Pascal(string token) => char.ToUpperInvariant(token[0]) + token[1..];

    /// <summary>The tokens a theme has to define.</summary>
    public static IReadOnlyList<string> Required { get; } = new[]
    {
    "bg", "surface", "chrome", "chromeHover", "border", "text", "textDim", "heading",
    "accent", "accentFg", "hover", "selected",
    "frame", "frameHover", "frameActive", "sunken", "faint", "borderStrong",
    "added", "removed", "changed", "conflict",
    "header", "error", "warning", "success",
    "codeBg", "codeText",
    "lane0", "lane1", "lane2", "lane3", "lane4", "lane5", "lane6", "lane7",
    };
}
