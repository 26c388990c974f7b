namespace Graft.Gui.ViewModels;

/// <summary>
/// Ein Etikett der Diff-Zusammenfassung mit Flags für hinzugefügt, entfernt,
/// geändert, Verweis und gedämpfte Darstellung.
/// </summary>
public sealed record DiffChipItem(
    string Text,
    bool IsAdded,
    bool IsRemoved,
    bool IsChanged,
    bool IsLink,
    bool IsMuted);
