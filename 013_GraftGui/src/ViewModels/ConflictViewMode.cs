namespace Graft.Gui.ViewModels;

/// <summary>View layout for the resolution document (side-by-side structural diff vs conflict cards).</summary>
public enum ConflictViewMode
{
    /// <summary>
    /// No resolution document is loaded, so no layout applies.
    /// </summary>
    None,
    /// <summary>
    /// Side-by-side structural diff used when the schema lets both sides merge field by field.
    /// </summary>
    Structured,
    /// <summary>Categorised conflict cards (Boolean/enum/lifecycle/keyed multi/scalar/filesystem) with
    /// decision-in/decision-out, the Remember action, and keep-my/their/combine.</summary>
    Unmergeable,
    /// <summary>Raw three-way text fallback overlay — for a schema-less worktree merge (plain text /
    /// binary conflict).</summary>
    Text,
}
