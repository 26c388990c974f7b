namespace Graft.Gui.ViewModels;

/// <summary>One numbered line of a text file in conflict; lines inside git's conflict markers are flagged.</summary>
public sealed record ConflictTextLine(int Number, string Text, bool IsConflict)
{
    /// <summary>Splits <paramref name="content"/> into lines, flagging each from <c>&lt;&lt;&lt;&lt;&lt;&lt;&lt;</c> to <c>&gt;&gt;&gt;&gt;&gt;&gt;&gt;</c>.</summary>
    public static IReadOnlyList<ConflictTextLine> From(string content)
    {
        ArgumentNullException.ThrowIfNull(content);
        var lines = content.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        // A file ending in a newline has no line after it.
        var count = lines.Length > 1 && lines[^1].Length == 0 ? lines.Length - 1 : lines.Length;
        var result = new List<ConflictTextLine>(count);
        var inside = false;
        for (var i = 0; i < count; i++)
        {
            var line = lines[i];
            if (line.StartsWith("<<<<<<<", StringComparison.Ordinal))
                inside = true;
            result.Add(new ConflictTextLine(i + 1, line, inside));
            if (line.StartsWith(">>>>>>>", StringComparison.Ordinal))
                inside = false;
        }
        return result;
    }
}
