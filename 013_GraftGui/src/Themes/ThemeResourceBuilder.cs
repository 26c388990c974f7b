/*
 * Turns one theme definition into a flat, case-sensitive resource dictionary. Build first adds
 * palette colors and brushes, graph lanes, syntax tokens, semantic aliases, diff backgrounds,
 * corner radii and a glow effect. It then hands the same dictionary to three helpers, which add
 * Fluent System* colors, SystemControl* brushes and per-control brush families. Every derived
 * color comes from With, which replaces alpha, or Mix, which blends channels at full opacity. Keys
 * are assigned rather than added, so a later write to an existing key replaces the earlier value,
 * and any palette name the theme lacks throws.
 */
using Avalonia;
using Avalonia.Media;

namespace Graft.Gui.Themes;

/// <summary>
/// Deterministically derives application resources from a <see cref="ThemeDefinition"/>:
/// semantic color brushes, graph lane colors, syntax tokens, and Fluent-compatible
/// <c>System*</c> colors and brushes so the built-in Avalonia controls also follow the theme.
/// </summary>
public static class ThemeResourceBuilder
{
    /// <summary>All resource keys derived from the theme.</summary>
    public static IReadOnlyDictionary<string, object> Build(ThemeDefinition theme)
    {
        var resources = new Dictionary<string, object>(StringComparer.Ordinal);

        // Each call creates a fresh SolidColorBrush, so no two keys share a brush instance.
        void Put(string key, Color color) => resources[key] = new SolidColorBrush(color);

        var colors = theme.Colors;
        var dark = theme.IsDark;

        // Semantic color brushes + Pascal-Case color resources from the palette.
        foreach (var (name, color) in colors)
        {
            // Each palette entry yields a raw Color under Color.X and a brush under Brush.X, where
            // X is what ThemeTokens.Pascal returns. If such a key equals an alias written below
            // (for example Brush.Bg), the alias overwrites it.
            var pascal = ThemeTokens.Pascal(name);
            resources["Color." + pascal] = color;
            Put("Brush." + pascal, color);
        }

        // Graph lane colors.
        string[] lanes = ["accent", "lane1", "conflict", "lane2", "lane5", "lane6", "lane4"];
        // Index i takes the palette name at lanes[i], producing Graph.Lane0 through Graph.Lane6.
        // For example, Graph.Lane2 is the conflict color.
        for (var i = 0; i < lanes.Length; i++)
            Put("Graph.Lane" + i, colors[lanes[i]]);

        // Syntax tokens.
        Put("Syntax.Keyword", colors["conflict"]);
        // Several token kinds share a color: Keyword and Section use conflict, Type and Attribute
        // use lane5, and Number and Key use lane1.
        Put("Syntax.Type", colors["lane5"]);
        Put("Syntax.Quoted", colors["lane2"]);
        Put("Syntax.Number", colors["lane1"]);
        Put("Syntax.Comment", colors["faint"]);
        Put("Syntax.Preprocessor", colors["lane6"]);
        Put("Syntax.Section", colors["conflict"]);
        Put("Syntax.Key", colors["lane1"]);
        Put("Syntax.Attribute", colors["lane5"]);

        // Semantic brush aliases + overlay/diff backgrounds.
        Put("Brush.Bg", colors["bg"]);
        Put("Brush.Chrome", colors["chrome"]);
        Put("Brush.Surface", colors["surface"]);
        Put("Brush.Popup", colors["surface"]);
        Put("Brush.WindowBack", colors["bg"]);
        // With glow on, the chrome border becomes the accent at alpha round(255 × 0.55) = 140
        // instead of the plain border color.
        Put("Brush.ChromeBorder", theme.Glow ? With(colors["accent"], 0.55) : colors["border"]);
        Put("Brush.AccentSoft", With(colors["accent"], 0.18));
        // Dark themes lighten the accent 16% toward white, and light themes darken it 10% toward
        // black. A red channel of 100 in a dark theme becomes 100 + 155 × 0.16 = 124.8, rounded to
        // 125. AddControlBrushes computes the same hover and pressed colors, so both places must
        // change together.
        Put("Brush.AccentHover", Mix(colors["accent"], dark ? Colors.White : Colors.Black, dark ? 0.16 : 0.1));
        Put("Brush.AccentPressed", Mix(colors["accent"], Colors.Black, 0.2));

        // Diff backgrounds keep the diff color's RGB as a tinted overlay, at alpha round(255 ×
        // 0.18) = 46 in dark themes and round(255 × 0.13) = 33 in light ones.
        var bgAlpha = dark ? 0.18 : 0.13;
        Put("Brush.AddedBg", With(colors["added"], bgAlpha));
        Put("Brush.RemovedBg", With(colors["removed"], bgAlpha));
        Put("Brush.ChangedBg", With(colors["changed"], bgAlpha));
        Put("Brush.ConflictBg", With(colors["conflict"], bgAlpha));
        Put("Brush.ErrorBg", With(colors["error"], 0.16));
        Put("Brush.WarningBg", With(colors["warning"], 0.16));
        Put("Brush.SuccessBg", With(colors["success"], 0.16));
        Put("Brush.Divider", With(colors["border"], 0.7));

        // Corner radii scaled by the theme's Rounding (1 == the default look).
        var baseRadius = System.Math.Max(0, (int)System.Math.Round(4 * theme.Rounding));
        // Rounding 1 gives a base of 4, so control is 4, overlay 8 and card 6. A negative Rounding
        // clamps to 0. Math.Round rounds halves to even, so a base of 3 makes the card round(4.5)
        // = 4.
        resources["CornerRadius.Control"] = new CornerRadius(baseRadius);
        resources["CornerRadius.Overlay"] = new CornerRadius(baseRadius * 2);
        resources["CornerRadius.Card"] = new CornerRadius(System.Math.Round(baseRadius * 1.5));
        // The pill radius is fixed at 999 regardless of Rounding. The two unprefixed keys repeat
        // the control and overlay values.
        resources["CornerRadius.Pill"] = new CornerRadius(999);
        resources["ControlCornerRadius"] = new CornerRadius(baseRadius);
        resources["OverlayCornerRadius"] = new CornerRadius(baseRadius * 2);

        // Glow effect: a soft accent halo.
        resources["Effect.Glow"] = theme.Glow
            ? new BoxShadows(new BoxShadow { Blur = 12, Color = With(colors["accent"], 0.55) })
            : default;

        // Fluent-compatible colors for the built-in controls.
        AddFluentColors(resources, theme);
        // Effect.Glow above always exists: without glow it holds a boxed default BoxShadows, not
        // null. AddControlBrushes runs last, so any key it shares with an earlier step ends with
        // its value.
        AddFluentBrushes(resources, theme);
        AddControlBrushes(resources, theme);

        return resources;
    }

    /// <summary>
    /// Each role is paired with every portable level in AddFluentBrushes to form
    /// SystemControl{Role}{Level}Brush keys.
    /// </summary>
    private static readonly string[] _fluentRoles =
    [
        "Background", "Foreground", "Highlight", "HighlightAlt", "Disabled", "PageBackground", "PageText"
    ];

    /// <summary>
    /// Opacity ladder for the Base and Alt levels: High is fully opaque (255) and Low is round(255
    /// × 0.2) = 51.
    /// </summary>
    private static readonly (string Name, double Alpha)[] _levels =
    [
        ("High", 1.0), ("MediumHigh", 0.8), ("Medium", 0.6), ("MediumLow", 0.4), ("Low", 0.2)
    ];

    private static void AddFluentColors(Dictionary<string, object> r, ThemeDefinition theme)
    {
        var c = theme.Colors;

        // Monochrome levels derive from the theme's text / surface for built-in chrome.
        foreach (var (level, a) in _levels)
        {
            // Base colors are the text color and Alt colors the surface color at each ladder
            // alpha. For example, SystemBaseMediumColor is text at alpha 153.
            r["SystemBase" + level + "Color"] = With(c["text"], a);
            r["SystemAlt" + level + "Color"] = With(c["surface"], a);
        }

        r["SystemChromeLowColor"] = c["chrome"];
        r["SystemChromeAltLowColor"] = c["chrome"];
        r["SystemChromeMediumLowColor"] = c["frame"];
        r["SystemChromeMediumColor"] = c["frameHover"];
        r["SystemChromeHighColor"] = c["border"];
        r["SystemChromeDisabledLowColor"] = c["frame"];
        r["SystemChromeDisabledHighColor"] = With(c["textDim"], 0.5);
        r["SystemChromeGrayColor"] = c["textDim"];
        r["SystemChromeWhiteColor"] = c["text"];

        r["SystemListLowColor"] = c["hover"];
        r["SystemListMediumColor"] = c["selected"];
        r["SystemRegionColor"] = c["bg"];
        r["SystemErrorTextColor"] = c["error"];

        // Accent: base + light/dark ladders.
        var accent = c["accent"];
        // Light steps move toward white in dark themes and toward black in light themes, while
        // Dark steps always move toward black. In a light theme, each LightN therefore equals
        // DarkN.
        var lift = theme.IsDark ? Colors.White : Colors.Black;
        r["SystemAccentColor"] = accent;
        // Mix returns opaque colors. An accent red channel of 200 in a light theme gives Light1 =
        // 200 − 200 × 0.15 = 170.
        r["SystemAccentColorLight1"] = Mix(accent, lift, 0.15);
        r["SystemAccentColorLight2"] = Mix(accent, lift, 0.30);
        r["SystemAccentColorLight3"] = Mix(accent, lift, 0.45);
        r["SystemAccentColorDark1"] = Mix(accent, Colors.Black, 0.15);
        r["SystemAccentColorDark2"] = Mix(accent, Colors.Black, 0.30);
        r["SystemAccentColorDark3"] = Mix(accent, Colors.Black, 0.45);
    }

    private static void AddFluentBrushes(Dictionary<string, object> r, ThemeDefinition theme)
    {
        var c = theme.Colors;

        // Role — Level — derived from the palette.
        var portable = new Dictionary<string, Color>(StringComparer.Ordinal)
        {
            ["ChromeLow"] = c["chrome"],
            ["ChromeAltLow"] = c["chrome"],
            ["ChromeMediumLow"] = c["frame"],
            ["ChromeMedium"] = c["frameHover"],
            ["ChromeHigh"] = c["border"],
            ["ChromeDisabledLow"] = c["frame"],
            ["ChromeDisabledHigh"] = With(c["textDim"], 0.5),
            ["ChromeGray"] = c["textDim"],
            ["ChromeWhite"] = c["text"],
            ["ChromeBlackHigh"] = c["text"],
            ["ChromeBlackMedium"] = With(c["text"], 0.6),
            ["ChromeBlackMediumLow"] = With(c["text"], 0.4),
            ["ChromeBlackLow"] = With(c["text"], 0.2),
            ["ListLow"] = c["hover"],
            ["ListMedium"] = c["selected"],
        };
        // The Base and Alt ladder entries join the 15 fixed chrome and list entries, for 25 levels
        // in all.
        foreach (var (level, a) in _levels)
        {
            portable["Base" + level] = With(c["text"], a);
            portable["Alt" + level] = With(c["surface"], a);
        }

        // Each of the 7 roles gets a brush for each of the 25 levels, 175 keys such as
        // SystemControlForegroundBaseHighBrush. A level maps to the same color under every role,
        // so the role only changes the key name.
        foreach (var role in _fluentRoles)
            foreach (var (level, color) in portable)
                r["SystemControl" + role + level + "Brush"] = new SolidColorBrush(color);

        // Accent brushes.
        var accent = c["accent"];
        // These six accent-colored keys each receive their own brush instance.
        foreach (var name in new[]
        {
            "SystemControlBackgroundAccentBrush",
            "SystemControlForegroundAccentBrush",
            "SystemControlHighlightAccentBrush",
            "SystemControlHighlightAltAccentBrush",
            "SystemControlHyperlinkTextBrush",
            "SystemControlHyperlinkBaseHighBrush",
        })
            r[name] = new SolidColorBrush(accent);

        // The disabled accent keeps the accent RGB at alpha round(255 × 0.4) = 102, the same
        // translucency SelectionBrush uses below.
        r["SystemControlDisabledAccentBrush"] = new SolidColorBrush(With(accent, 0.4));

        // Selection / highlight.
        foreach (var prefix in new[] { "SystemControlHighlight", "SystemControlHighlightAlt" })
        {
            // Both prefixes get the same three brushes. Low is the plain selected color, while
            // medium and high blend 18% and 32% of the accent into it at full opacity.
            r[prefix + "ListAccentLowBrush"] = new SolidColorBrush(c["selected"]);
            r[prefix + "ListAccentMediumBrush"] = new SolidColorBrush(Mix(c["selected"], accent, 0.18));
            r[prefix + "ListAccentHighBrush"] = new SolidColorBrush(Mix(c["selected"], accent, 0.32));
        }

        r["SystemControlFocusVisualPrimaryBrush"] = new SolidColorBrush(c["accent"]);
        r["SystemControlFocusVisualSecondaryBrush"] = new SolidColorBrush(c["bg"]);
        r["SystemControlErrorTextForegroundBrush"] = new SolidColorBrush(c["error"]);
        r["SystemControlDescriptionTextForegroundBrush"] = new SolidColorBrush(c["textDim"]);
        r["SystemControlTransientBackgroundBrush"] = new SolidColorBrush(c["surface"]);
        r["SystemControlTransientBorderBrush"] = new SolidColorBrush(c["border"]);
        r["SystemRegionBrush"] = new SolidColorBrush(c["bg"]);
        r["SelectionBrush"] = new SolidColorBrush(With(accent, 0.4));
        r["SelectionForegroundBrush"] = new SolidColorBrush(c["text"]);
        // Visited links use the conflict color rather than the accent.
        r["HyperlinkVisitedBrush"] = new SolidColorBrush(c["conflict"]);
    }

    /// <summary>
    /// Control brush families for the active theme: buttons, toggles, text inputs, check boxes,
    /// combo boxes, menus, tooltips, tree views, progress bars and scroll bars.
    /// </summary>
    private static void AddControlBrushes(Dictionary<string, object> r, ThemeDefinition theme)
    {
        var c = theme.Colors;
        var accent = c["accent"];
        var hover = Mix(accent, theme.IsDark ? Colors.White : Colors.Black, theme.IsDark ? 0.16 : 0.1);
        var pressed = Mix(accent, Colors.Black, 0.2);
        // Shared disabled colors: text at alpha round(255 × 0.38) = 97, and frame and border at
        // half opacity, where 127.5 rounds to even 128.
        var disabledFg = With(c["text"], 0.38);
        var disabledBg = With(c["frame"], 0.5);
        var disabledBorder = With(c["border"], 0.5);

        void Set(string key, Color color) => r[key] = new SolidColorBrush(color);

        // A full Button-family set for one bg/border/fg ramp.
        void Family(string prefix, Color bg, Color bgHover, Color bgPressed,
            Color border, Color borderHover, Color fg)
        {
            // Each call sets 12 keys: background, border and foreground for the normal,
            // PointerOver, Pressed and Disabled states. Whatever ramp is passed, the pressed
            // border is the accent and the disabled trio comes from the shared values above.
            Set(prefix + "Background", bg);
            Set(prefix + "BackgroundPointerOver", bgHover);
            Set(prefix + "BackgroundPressed", bgPressed);
            Set(prefix + "BackgroundDisabled", disabledBg);

            Set(prefix + "BorderBrush", border);
            Set(prefix + "BorderBrushPointerOver", borderHover);
            Set(prefix + "BorderBrushPressed", accent);
            Set(prefix + "BorderBrushDisabled", disabledBorder);

            Set(prefix + "Foreground", fg);
            Set(prefix + "ForegroundPointerOver", fg);
            Set(prefix + "ForegroundPressed", fg);
            Set(prefix + "ForegroundDisabled", disabledFg);
        }

        // The four frame-based families receive identical arguments and differ only in key prefix.
        // Their hover border is the accent at 70% opacity.
        Family("Button", c["frame"], c["frameHover"], c["frameActive"], c["border"], With(accent, 0.7), c["text"]);
        Family("RepeatButton", c["frame"], c["frameHover"], c["frameActive"], c["border"], With(accent, 0.7), c["text"]);
        Family("ToggleButton", c["frame"], c["frameHover"], c["frameActive"], c["border"], With(accent, 0.7), c["text"]);
        Family("ComboBox", c["frame"], c["frameHover"], c["frameActive"], c["border"], With(accent, 0.7), c["text"]);
        // AccentButton fills with the accent, uses the hover color for both background and border
        // on pointer-over, and draws text in accentFg.
        Family("AccentButton", accent, hover, pressed, accent, hover, c["accentFg"]);

        // Toggle buttons: checked and indeterminate states.
        foreach (var on in new[] { "Checked", "CheckedPointerOver", "CheckedPressed", "Indeterminate", "IndeterminatePointerOver", "IndeterminatePressed" })
        {
            // Adds 18 keys for checked and indeterminate states, which Family does not cover. All
            // six states share the selected fill, the accent border and the text foreground.
            Set("ToggleButtonBackground" + on, c["selected"]);
            Set("ToggleButtonBorderBrush" + on, accent);
            Set("ToggleButtonForeground" + on, c["text"]);
        }

        // Text inputs.
        Set("TextControlBackground", c["frame"]);
        Set("TextControlBackgroundPointerOver", c["frameHover"]);
        // A focused text box keeps the resting frame background; focus shows through the accent
        // border instead.
        Set("TextControlBackgroundFocused", c["frame"]);
        Set("TextControlBackgroundDisabled", disabledBg);
        Set("TextControlBorderBrush", c["border"]);
        Set("TextControlBorderBrushPointerOver", With(accent, 0.7));
        Set("TextControlBorderBrushFocused", accent);
        Set("TextControlBorderBrushDisabled", disabledBorder);
        Set("TextControlForeground", c["text"]);
        Set("TextControlForegroundPointerOver", c["text"]);
        Set("TextControlForegroundFocused", c["text"]);
        Set("TextControlForegroundDisabled", disabledFg);
        Set("TextControlPlaceholderForeground", c["textDim"]);
        Set("TextControlPlaceholderForegroundPointerOver", c["textDim"]);
        Set("TextControlPlaceholderForegroundFocused", c["textDim"]);

        // CheckBox: the box stays accent-filled in every checked state.
        foreach (var suffix in new[] { "", "PointerOver", "Pressed", "Disabled" })
            foreach (var check in new[] { "Unchecked", "Checked", "Indeterminate" })
            {
                // Each of the 12 state combinations sets 6 keys, and the empty suffix produces the
                // base keys. The box background and border stay transparent, so only the check
                // fill and stroke show state. Checked fills with the accent and CheckedPointerOver
                // with hover. UncheckedPointerOver fills frameHover with an accent stroke, and
                // plain Unchecked fills frame with a textDim stroke. Pressed and Disabled take the
                // non-hover branch, so a disabled checked box stays accent-filled and only its
                // foreground dims.
                var isChecked = check != "Unchecked";
                var isHover = suffix == "PointerOver";
                var fg = suffix == "Disabled" ? disabledFg : c["text"];
                Set("CheckBoxBackground" + check + suffix, Colors.Transparent);
                Set("CheckBoxBorderBrush" + check + suffix, Colors.Transparent);
                Set("CheckBoxForeground" + check + suffix, fg);
                Set("CheckBoxCheckBackgroundFill" + check + suffix, isChecked ? (isHover ? hover : accent) : (isHover ? c["frameHover"] : c["frame"]));
                Set("CheckBoxCheckBackgroundStroke" + check + suffix, isChecked ? (isHover ? hover : accent) : (isHover ? accent : c["textDim"]));
                Set("CheckBoxCheckGlyphForeground" + check + suffix, c["accentFg"]);
            }

        // ComboBox portals + items.
        Set("ComboBoxDropDownBackground", c["surface"]);
        Set("ComboBoxDropDownBorderBrush", c["border"]);
        Set("ComboBoxItemBackground", Colors.Transparent);
        Set("ComboBoxItemBackgroundPointerOver", c["hover"]);
        Set("ComboBoxItemBackgroundPressed", c["frameActive"]);
        // A selected item keeps the selected color on hover and press, so pointer state does not
        // change it.
        Set("ComboBoxItemBackgroundSelected", c["selected"]);
        Set("ComboBoxItemBackgroundSelectedPointerOver", c["selected"]);
        Set("ComboBoxItemBackgroundSelectedPressed", c["selected"]);
        Set("ComboBoxItemForeground", c["text"]);
        Set("ComboBoxItemForegroundPointerOver", c["text"]);
        Set("ComboBoxItemForegroundPressed", c["text"]);
        Set("ComboBoxItemForegroundSelected", c["text"]);
        Set("ComboBoxItemForegroundSelectedPointerOver", c["text"]);
        Set("ComboBoxItemForegroundSelectedPressed", c["text"]);

        // Menus / flyouts / tooltips.
        Set("FlyoutPresenterBackground", c["surface"]);
        Set("FlyoutBorderThemeBrush", c["border"]);
        Set("MenuFlyoutPresenterBackground", c["surface"]);
        Set("MenuFlyoutPresenterBorderBrush", c["border"]);
        Set("MenuFlyoutItemBackground", Colors.Transparent);
        Set("MenuFlyoutItemBackgroundPointerOver", c["hover"]);
        Set("MenuFlyoutItemBackgroundPressed", c["frameActive"]);
        Set("MenuFlyoutItemForeground", c["text"]);
        Set("MenuFlyoutItemForegroundPointerOver", c["text"]);
        Set("MenuFlyoutItemForegroundPressed", c["text"]);
        Set("ToolTipBackground", c["surface"]);
        Set("ToolTipBorderBrush", c["border"]);
        Set("ToolTipForeground", c["text"]);

        // TreeView / progress / scrollbars.
        Set("TreeViewItemBackgroundPointerOver", c["hover"]);
        Set("TreeViewItemBackgroundSelected", c["selected"]);
        Set("TreeViewItemBackgroundSelectedPointerOver", c["selected"]);
        Set("TreeViewItemForeground", c["text"]);
        Set("TreeViewItemForegroundSelected", c["text"]);
        Set("ProgressBarForeground", accent);
        Set("ProgressBarBackground", Colors.Transparent);
        // The scroll thumb rises from 45% to 70% to 90% opacity of textDim at rest, on hover and
        // when pressed. The track fill and stroke are transparent in each listed state.
        Set("ScrollBarThumbFill", With(c["textDim"], 0.45));
        Set("ScrollBarThumbFillPointerOver", With(c["textDim"], 0.70));
        Set("ScrollBarThumbFillPressed", With(c["textDim"], 0.90));
        Set("ScrollBarTrackFill", Colors.Transparent);
        Set("ScrollBarTrackFillPointerOver", Colors.Transparent);
        Set("ScrollBarTrackStroke", Colors.Transparent);
        Set("ScrollBarTrackStrokePointerOver", Colors.Transparent);

        // Control text size.
        r["ControlContentThemeFontSize"] = 13d;
    }

    /// <summary>
    /// Keeps the RGB and replaces alpha with round(255 × alpha), clamped to 0–255, discarding the
    /// input's own alpha. An alpha of 1.2 gives 306, which clamps to 255.
    /// </summary>
    private static Color With(Color color, double alpha)
        => Color.FromArgb((byte)Math.Clamp((int)Math.Round(255 * alpha), 0, 255), color.R, color.G, color.B);

    /// <summary>
    /// Blends each channel linearly: amount 0 returns from and 1 returns to, with alpha forced to
    /// 255 so any input transparency is dropped. A red channel of 40 moved toward white by 0.25
    /// becomes 40 + 215 × 0.25 = 93.75, rounded to 94.
    /// </summary>
    private static Color Mix(Color from, Color to, double amount)
        => Color.FromArgb(
            255,
            (byte)Math.Round(from.R + (to.R - from.R) * amount),
            (byte)Math.Round(from.G + (to.G - from.G) * amount),
            (byte)Math.Round(from.B + (to.B - from.B) * amount));
}
