using Avalonia.Media;

namespace Graft.Gui.Themes;

/// <summary>The ANSI palette of a terminal: its background and its sixteen colors.</summary>
/// <param name="Background">The background of the terminal.</param>
/// <param name="Foreground">The default text.</param>
/// <param name="Cursor">The cursor.</param>
/// <param name="Selection">The selected text.</param>
/// <param name="Ansi">The sixteen colors of the ANSI palette, in their usual order.</param>
public sealed record TerminalPalette(
    Color Background,
    Color Foreground,
    Color Cursor,
    Color Selection,
    IReadOnlyList<Color> Ansi)
{
    /// <summary>How many colors an ANSI palette has.</summary>
    public const int AnsiCount = 16;

    /// <summary>
    /// How much contrast a color has to have against the background to be
    /// considered readable, as WCAG asks for normal text.
    /// </summary>
    public const double MinimumContrast = 4.5;

    /// <summary>
    /// Build the terminal palette out of the color tokens of a theme.
    /// </summary>
    /// <param name="tokens">The tokens of a theme.</param>
    /// <returns>The palette.</returns>
    public static TerminalPalette From(IReadOnlyDictionary<string, Color> tokens)
    {
        ArgumentNullException.ThrowIfNull(tokens);
        Color background = tokens["codeBg"];

        // The default text is the theme's own, made readable against its background.
        Color foreground = Readable(tokens["text"], background);
        // Below 0.3 counts as dark: mid-grey backgrounds count as light, so bright colors are
        // darkened.
        bool dark = Luminance(background) < 0.3;

        // The bright colors are the normal ones mixed toward the extreme of the theme.
        Color lift = dark ? Colors.White : Colors.Black;
        // 0.22 moves each channel 22% of its way to the extreme; red 200 on a dark theme becomes
        // 200 + 55 × 0.22 ≈ 212.
        Color Bright(Color color) => Readable(Mix(color, lift, 0.22), background);

        // On a dark theme `faint` is the black and `text` the white;
        // on a light theme it is the other way round.
        Color black = Readable(dark ? tokens["faint"] : tokens["text"], background);
        Color white = Readable(dark ? tokens["text"] : tokens["faint"], background);
        Color Normal(string token) => Readable(tokens[token], background);

        var ansi = new Color[AnsiCount];
        ansi[0] = black; // black
        ansi[1] = Normal("removed"); // red
        ansi[2] = Normal("added"); // green
        ansi[3] = Normal("changed"); // yellow
        ansi[4] = Normal("lane1"); // blue
        ansi[5] = Normal("conflict"); // magenta
        ansi[6] = Normal("lane5"); // cyan
        ansi[7] = white; // white
        ansi[8] = Bright(black); // bright black
        // Brights are built from normal colors that are already readable, then checked again after
        // mixing.
        ansi[9] = Bright(ansi[1]);
        ansi[10] = Bright(ansi[2]);
        ansi[11] = Bright(ansi[3]);
        ansi[12] = Bright(ansi[4]);
        ansi[13] = Bright(ansi[5]);
        ansi[14] = Bright(ansi[6]);
        ansi[15] = Bright(white); // bright white

        // Cursor and selection are taken as they are, without a contrast check.
        return new TerminalPalette(background, foreground, tokens["accent"], tokens["selected"], ansi);
    }

    private static Color Readable(Color color, Color background)
    {
        if (Contrast(color, background) >= MinimumContrast)
        {
            return color;
        }

        // Too close to the background: the color is mixed step by step toward
        // whichever extreme has the most contrast against the background, until
        // it reads. If no step reads, the extreme itself is returned.
        Color extreme = Contrast(Colors.Black, background) >= Contrast(Colors.White, background)
            ? Colors.Black
            : Colors.White;
        // Steps of 5%, so the first mix reaching 4.5 is kept, changing the hue as little as that
        // grid allows.
        for (int steps = 1; steps <= 20; steps++)
        {
            Color mixed = Mix(color, extreme, (double)steps / 20);
            if (Contrast(mixed, background) >= MinimumContrast)
            {
                return mixed;
            }
        }

        // Reached only if no step reads, as when even the extreme gives under 4.5 against a
        // mid-tone background.
        return extreme;
    }

    private static double Contrast(Color a, Color b)
    {
        double la = Luminance(a);
        double lb = Luminance(b);
        // The 0.05 offset keeps the ratio finite on pure black; black on white is 1.05 / 0.05 =
        // 21.
        return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
    }

    private static double Luminance(Color color)
    {
        static double Channel(byte value)
        {
            double c = value / 255.0;
            // sRGB linearisation; 128 gives c ≈ 0.502 and a linear value of about 0.216.
            return c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
        }

        return (0.2126 * Channel(color.R)) + (0.7152 * Channel(color.G)) + (0.0722 * Channel(color.B));
    }

    private static Color Mix(Color from, Color to, double amount)
    {
        // Rounding keeps the result within 0..255; amount 0 returns from, and 1 returns to.
        static byte Lerp(byte a, byte b, double amount) => (byte)Math.Round(a + ((b - a) * amount));
        // Alpha is forced to 255, so the mixed colors are always opaque.
        return Color.FromArgb(255, Lerp(from.R, to.R, amount), Lerp(from.G, to.G, amount), Lerp(from.B, to.B, amount));
    }
}
