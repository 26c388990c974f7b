namespace Graft.Gui.ViewModels;

/// <summary>What a row in the branch list represents.</summary>
public enum BranchListRowKind
{
    /// <summary>A section header (Branches / Tags / Remote branches).</summary>
    Header,

    /// <summary>A local branch.</summary>
    Branch,

    /// <summary>A tag.</summary>
    Tag,

    /// <summary>A worktree.</summary>
    Worktree,

    /// <summary>The "N more…" overflow affordance under a capped section.</summary>
    More,

    /// <summary>A one-off action entry (e.g. "Create worktree here…").</summary>
    Action,
}
