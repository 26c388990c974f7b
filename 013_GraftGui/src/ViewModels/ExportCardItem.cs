namespace Graft.Gui.ViewModels;

/// <summary>One card of the export sections: an item added or removed, or a category marked changed.</summary>
/// <param name="Title">The changed item.</param>
/// <param name="Detail">The detail line of the card.</param>
/// <param name="Rows">The rows changed in the item.</param>
/// <param name="IsAdded">The item was added.</param>
/// <param name="IsRemoved">The item was removed.</param>
/// <param name="IsChanged">Its category changed.</param>
/// <param name="IsLink">The card is a file link.</param>
/// <param name="IsMuted">The card is shown faint.</param>
public sealed record ExportCardItem(
    string Title,
    string Detail,
    IReadOnlyList<CardRowItem> Rows,
    bool IsAdded,
    bool IsRemoved,
    bool IsChanged,
    bool IsLink,
    bool IsMuted)
{
    /// <summary>The number of rows of the card.</summary>
    public int Count => Rows.Count;

    /// <inheritdoc />
    public bool Equals(ExportCardItem? other) =>
        other is not null
        && Title == other.Title
        && Detail == other.Detail
        && IsAdded == other.IsAdded
        && IsRemoved == other.IsRemoved
        && IsChanged == other.IsChanged
        && IsLink == other.IsLink
        && IsMuted == other.IsMuted
        && Rows.SequenceEqual(other.Rows);

    /// <inheritdoc />
    public override int GetHashCode() => HashCode.Combine(Title, Detail, Rows.Count);
}
