using System.Text.RegularExpressions;

namespace Graft.Modules.Agents;

/// <summary>
/// Draws out the text a terminal output carries among the control sequences a process uses to
/// arrange it.
/// </summary>
public static partial class TerminalText
{
    /// <summary>
    /// Whether <paramref name="output"/> carries any letter or digit once its control sequences are out.
    /// </summary>
    public static bool HasText(string? output)
    {
        if (string.IsNullOrEmpty(output))
        {
            return false;
        }

        // Sequences are removed before the check because CSI parameters hold digits and ESC
        // followed by a letter would otherwise count as text.
        foreach (var character in Sequences().Replace(output, string.Empty))
        {
            // Whitespace and punctuation alone, such as a bare prompt or box drawing, do not count
            // as text.
            if (char.IsLetterOrDigit(character))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Escape sequences an output may carry: CSI ones (colour codes, cursor movement), OSC ones
    /// (titles, hyperlinks) ended by BEL or ST or else reading to the end of the output, and the
    /// remaining short escapes. OSC comes before the fallback so it matches as one sequence.
    /// </summary>
    [GeneratedRegex(
        @"\x1B\[[0-?]*[ -/]*[@-~]"
        + @"|\x1B\][^\x07\x1B]*(?:\x07|\x1B\\)?"
        + @"|\x1B[@-Z\\-_()#%*+=><78]?.?",
        RegexOptions.CultureInvariant)]
    private static partial Regex Sequences();
}
