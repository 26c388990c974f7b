namespace Graft.Gui.ViewModels;

/// <summary>The branch search matcher: multiple whitespace-separated words, case-insensitive
/// substring match, AND semantics.</summary>
public static class BranchFilter
{
    /// <summary>Whether <paramref name="text"/> contains every whitespace-separated word of
    /// <paramref name="query"/>; a blank query matches everything.</summary>
    public static bool Matches(string text, string? query)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (string.IsNullOrWhiteSpace(query))
            return true;
        // A null separator array splits on any whitespace; empty entries are dropped so repeated
        // spaces add no empty word, which would otherwise match everything.
        return query.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .All(word => text.Contains(word, StringComparison.OrdinalIgnoreCase));
    }
}
