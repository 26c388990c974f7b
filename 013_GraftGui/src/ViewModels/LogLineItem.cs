using System.Globalization;
using System.Text.RegularExpressions;

namespace Graft.Gui.ViewModels;

/// <summary>
/// One line of a job trail, cleaned for display: terminal colour codes are stripped, CI section
/// markers are dropped, and a leading ISO timestamp is split out, which covers both Unreal's
/// "2026-08-01T09:14:19.4263134Z [UBA 3.892] ..." and logs that carry no stamp at all.
/// Severity is a guess from the text: the controller reports failure only now and then, so the
/// reader must be able to pick the error out of the volume on their own.
/// </summary>
public sealed partial class LogLineItem
{
    public const int MaxLines = 20000;

    private LogLineItem(int number, string? time, string text)
    {
        Number = number;
        Time = time;
        Text = text;
        IsError = ErrorPattern().IsMatch(text);
        // A line matching both patterns counts only as an error, so each line carries at most one
        // severity.
        IsWarning = !IsError && WarningPattern().IsMatch(text);
    }

    public int Number { get; }
    public string NumberText => Number.ToString(CultureInfo.InvariantCulture);
    public string? Time { get; }
    public string Text { get; }
    public bool IsError { get; }
    public bool IsWarning { get; }

    [GeneratedRegex(@"\x1B\[[0-9;?]*[A-Za-z]")]
    private static partial Regex AnsiPattern();

    [GeneratedRegex(@"section_(start|end):\d+:[^\s]+")]
    private static partial Regex SectionPattern();

    [GeneratedRegex(@"^\d{4}-\d{2}-\d{2}T(?<time>\d{2}:\d{2}:\d{2})(\.\d+)?Z\s?")]
    private static partial Regex StampPattern();

    [GeneratedRegex(@"\b(error|failed|failure|fatal|exception)\b", RegexOptions.IgnoreCase)]
    private static partial Regex ErrorPattern();

    [GeneratedRegex(@"\bwarn(ing)?\b", RegexOptions.IgnoreCase)]
    private static partial Regex WarningPattern();

    /// <summary>Parses a hydrated log into display lines, keeping only the newest <see cref="MaxLines"/>.</summary>
    public static IReadOnlyList<LogLineItem> Parse(string log)
    {
        ArgumentNullException.ThrowIfNull(log);
        // CRLF is normalised first so Split on '\n' yields the same lines for either ending; a
        // stray CR left behind is trimmed per line.
        var raw = log.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        // Only the last MaxLines lines are kept, so with 25000 lines the first shown is line 5001
        // and Number keeps the original position.
        var first = Math.Max(0, raw.Length - MaxLines);
        var lines = new List<LogLineItem>(raw.Length - first);
        for (var index = first; index < raw.Length; index++)
        {
            // Colour codes are removed before section markers so a marker interrupted by an escape
            // sequence still matches.
            var text = SectionPattern().Replace(AnsiPattern().Replace(raw[index], string.Empty), string.Empty).TrimEnd('\r');
            // A trailing newline leaves one empty final element, which is dropped instead of shown
            // as a blank line.
            if (index == raw.Length - 1 && text.Length == 0)
                break;
            string? time = null;
            var stamp = StampPattern().Match(text);
            if (stamp.Success)
            {
                time = stamp.Groups["time"].Value;
                text = text[stamp.Length..];
            }
            lines.Add(new LogLineItem(index + 1, time, text));
        }
        return lines;
    }

    public bool Matches(string query) => query.Length == 0 ||
        Text.Contains(query, StringComparison.OrdinalIgnoreCase);
}
