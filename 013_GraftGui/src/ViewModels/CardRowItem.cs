using System;
using System.Linq;
using Graft.Gui.Localization;
using Graft.Gui.Mvvm;

namespace Graft.Gui.ViewModels;

/// <summary>One row of the structured card body: gutter coloured by change type,
/// from/to cells (to <c>null</c> = removed, from <c>null</c> = added) and a structural type column.</summary>
public sealed record CardRowItem(string? Marker, string? Label, string? Old, string? New,
    bool IsAdded, bool IsRemoved, bool IsChanged, bool IsMuted, string? Type = null)
{
  /// <summary>
  /// A null side renders as a dash so the empty cell is still visible.
  /// </summary>
  public string OldText => Old ?? "—";

  public string NewText => New ?? "—";

  public bool HasOld => Old is not null;

  public bool HasNew => New is not null;

  /// <summary>
  /// The arrow between cells appears only for a changed value; an added or removed row has one side
  /// null.
  /// </summary>
  public bool HasArrow => Old is not null && New is not null;
}
