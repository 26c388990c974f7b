using Graft.Gui.Localization;

namespace Graft.Gui.ViewModels;

/// <summary>Everything the builder needs beyond the git lists: the search box, the current-branch
/// group switch, the collapsed group ids, and the per-group switches (tags, worktrees, remotes).</summary>
public sealed record BranchListOptions
{
    /// <summary>Free-text filter from the search box (multiple whitespace-separated words, AND-matched).</summary>
    public string? Query { get; init; }

    /// <summary>Show the checked-out branch in its own group on top instead of under the local group.</summary>
    public bool CurrentGroup { get; init; }

    /// <summary>Include the flat TAGS group.</summary>
    public bool IncludeTags { get; init; }

    /// <summary>Include the current worktree row in the worktrees group as well.</summary>
    public bool IncludeCurrentWorktree { get; init; }

    /// <summary>Header text for the local group; the localized "Branches.Local" by default.</summary>
    public string LocalTitle { get; init; } = Localizer.Current["Branches.Local"];

    /// <summary>Header text for the worktrees group; the localized "Branches.Worktrees" by default.</summary>
    public string WorktreeTitle { get; init; } = Localizer.Current["Branches.Worktrees"];

    /// <summary>How many remote branches are shown before the "Show more" row.</summary>
    public int RemoteLimit { get; init; } = 2;

    /// <summary>Show every remote branch; also implied while searching.</summary>
    public bool ShowAllRemote { get; init; }

    /// <summary>The collapsed group ids. A search expands everything while it is non-empty
    /// regardless of this set. Compared by reference in record equality.</summary>
    public IReadOnlySet<string> CollapsedGroups { get; init; } = new HashSet<string>();
}
