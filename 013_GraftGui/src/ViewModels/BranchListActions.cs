namespace Graft.Gui.ViewModels;

/// <summary>Per-window behaviors for a <see cref="BranchListRow"/>: clicking a branch, switching,
/// create-from-here, opening a worktree, collapsing a group, expanding the remote list, and the
/// graph show/hide commands. Each window supplies its side via these delegates.</summary>
public sealed class BranchListActions
{
    /// <summary>A branch row was activated. Default no-op.</summary>
    public Action<BranchItem> BranchClicked { get; init; } = _ => { };

    /// <summary>Switch this window to the branch, also for branches of other worktrees. Default no-op.</summary>
    public Action<BranchItem> Switch { get; init; } = _ => { };

    /// <summary>Create a new branch at the branch's commit. Default no-op.</summary>
    public Action<BranchItem> NewBranchHere { get; init; } = _ => { };

    /// <summary>Create a new worktree at the branch. Default no-op.</summary>
    public Action<BranchItem> NewWorktreeHere { get; init; } = _ => { };

    /// <summary>Switch this window to the worktree's folder. Default no-op.</summary>
    public Action<WorktreeItem> OpenWorktree { get; init; } = _ => { };

    /// <summary>Toggle the group's collapsed state; triggered by activating the header row. Default no-op.</summary>
    public Action<string> ToggleGroup { get; init; } = _ => { };

    /// <summary>Remove the remote-list cap — the "Show more" row. Default no-op.</summary>
    public Action ShowMore { get; init; } = () => { };

    /// <summary>The show/hide command on a branch row. Default no-op.</summary>
    public Action<BranchItem> ToggleShown { get; init; } = _ => { };

    /// <summary>"Show only this branch" on a branch row. Default no-op.</summary>
    public Action<BranchItem> ShowOnly { get; init; } = _ => { };

    /// <summary>Whether a branch is currently drawn in the graph — feeds the checkmark, and supplying
    /// it enables the graph show/hide commands on branch rows. Null (the default) means no graph
    /// filtering for this window.</summary>
    public Func<BranchItem, bool>? IsShownInGraph { get; init; }
}
