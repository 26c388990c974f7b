/*
 * Turns --hunk and --lines selector text into GitPatchSelection entries, converting the user's
 * 1-based numbers to 0-based indices. Both public methods append to the caller's list and signal
 * failure with false plus a message quoting the whole value; TryRange and TryNumber validate each
 * token.
 */
using System.Globalization;
using Graft.Core.Git.Staging;
using Graft.Core.Text;

namespace Graft.Cli;

/// <summary>Parses the <c>--hunk 1,4</c> and <c>--lines 4:10-15,18</c> selectors of <c>graft stage</c>/<c>unstage</c>/<c>discard</c> (hunks are 1-based, line ranges inside them too).</summary>
internal static class PartialSelectionParser
{
    /// <summary>One selection per whole hunk; <paramref name="error"/> quotes the rejected value.</summary>
    public static bool TryParseHunks(string value, List<GitPatchSelection> selections, out string? error)
    {
        error = null;
        foreach (string part in value.Split(',', StringSplitOptions.TrimEntries))
        {
            if (!TryNumber(part, out int number))
            {
                error = Texts.Format("Cli.PartialSelectionParser.154", value);
                return false;
            }

            // A null line set selects the whole hunk, so --hunk 1,4 adds hunks 0 and 3. Entries
            // added before a bad part stay in the list.
            selections.Add(new GitPatchSelection(number - 1, null));
        }

        return true;
    }

    /// <summary>One selection from <paramref name="value"/> <c>H:R[,R,...]</c> — hunk H and its 1-based ranges of body lines.</summary>
    public static bool TryParseLines(string value, List<GitPatchSelection> selections, out string? error)
    {
        // Set first so every early return carries it; cleared only on success.
        error = Texts.Format("Cli.PartialSelectionParser.155", value);
        int colon = value.IndexOf(':', StringComparison.Ordinal);
        // colon <= 0 rejects both a missing colon and an empty hunk number.
        if (colon <= 0 || !TryNumber(value[..colon], out int hunk))
        {
            return false;
        }

        // A sorted set merges overlaps: 4:10-12,11,18 gives hunk 3 with lines {9,10,11,17}.
        SortedSet<int> lines = new();
        foreach (string range in value[(colon + 1)..].Split(',', StringSplitOptions.TrimEntries))
        {
            if (!TryRange(range, out int from, out int to))
            {
                return false;
            }

            for (int line = from; line <= to; line++)
            {
                lines.Add(line - 1);
            }
        }

        selections.Add(new GitPatchSelection(hunk - 1, lines));
        error = null;
        return true;
    }

    private static bool TryRange(string text, out int from, out int to)
    {
        int dash = text.IndexOf('-', StringComparison.Ordinal);
        if (dash < 0)
        {
            to = 0;
            if (!TryNumber(text, out from))
            {
                return false;
            }

            to = from;
            return true;
        }

        to = 0;
        // A descending range such as 5-3 fails, and a leading dash leaves an empty left side that
        // TryNumber rejects.
        return TryNumber(text[..dash], out from) && TryNumber(text[(dash + 1)..], out to) && to >= from;
    }

    /// <summary>
    /// NumberStyles.None refuses signs, spaces and separators, zero is refused so numbers stay
    /// 1-based, and values beyond int range fail TryParse.
    /// </summary>
    private static bool TryNumber(string text, out int number)
        => int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out number) && number > 0;
}
