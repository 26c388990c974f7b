using System;

namespace Graft.Gui.ViewModels;

/// <summary>
/// Represents a single command palette item (file, commit, branch, stash, or command).
/// </summary>
public sealed record PaletteItem(string Label, string Kind, string? Shortcut, Action Run)
{
    /// <summary>
    /// True when this item has an associated shortcut hint.
    /// </summary>
    public bool HasShortcut => Shortcut is not null;
}
