using Graft.Core.Merge;
using Graft.Core.Diff;
using Graft.Core.Model;
using Graft.Core.Text;

namespace Graft.Application.Assets;

/// <summary>
/// The readable words for merge review: what a conflict kind is, what each side changed, and what an
/// asset value looks like.
/// </summary>
public static class MergeTerms
{
    /// <summary>A conflict kind's short name as the panel states it.</summary>
    public static string Kind(ConflictKind kind) => kind switch
    {
        ConflictKind.BothChanged => Texts.Get("App.MergeTerms.40"),
        ConflictKind.ChangedAndRemoved => Texts.Get("App.MergeTerms.41"),
        ConflictKind.AddedDifferently => Texts.Get("App.MergeTerms.42"),
        _ => kind.ToString()
    };

    /// <summary>The one-line reason a migrated conflict exists; null for other kinds.</summary>
    public static string? Explanation(ConflictKind kind) => kind switch
    {
        _ => null
    };

    /// <summary>Who changed a resolved change, as one readable phrase.</summary>
    public static string Source(MergeChange change)
    {
        ArgumentNullException.ThrowIfNull(change);
        if (change.BothSides)
        {
            return Texts.Get("App.MergeTerms.47");
        }

        // Any side other than Theirs, including Base, is labelled with the same text as Ours.
        return change.Source == MergeSide.Theirs ? Texts.Get("App.MergeTerms.48") : Texts.Get("App.MergeTerms.49");
    }

    /// <summary>A merge side's name: Base, Yours, Theirs — the words the panel uses everywhere.</summary>
    public static string Side(MergeSide side) => side switch
    {
        MergeSide.Base => Texts.Get("App.MergeTerms.50"),
        MergeSide.Ours => Texts.Get("App.MergeTerms.51"),
        _ => Texts.Get("App.MergeTerms.52")
    };

    /// <summary>A change category in the merge panel's voice; null for categories it does not name.</summary>
    public static string? Category(ChangeCategory category) => category switch
    {
        _ => null
    };

    /// <summary>One side's value for an asset conflict; "—" where that side deleted it.</summary>
    public static string Value(PropertyValue? value)
    {
        if (value is not null)
        {
            return PropertyValueFormatter.Format(value);
        }

        // A null value stands for a side that deleted the entry, not for an empty value.
        return "—";
    }

    /// <summary>How an export is named: its object name and class; "—" where that side deleted it.</summary>
    public static string Export(AssetExport? export)
    {
        if (export is null)
        {
            return "—";
        }

        var classParts = export.Class.Names;
        // Only the last name of the class reference is shown; a class with no names shows the
        // object name alone.
        return classParts.Count == 0 ? export.ObjectName : export.ObjectName + " (" + classParts[classParts.Count - 1] + ")";
    }

    /// <summary>What one side holds in the panel's vocabulary: the export for an object conflict, the value otherwise.</summary>
    public static string Of(MergeConflict conflict, MergeSide side)
    {
        ArgumentNullException.ThrowIfNull(conflict);
        // Object conflicts read the three *Object members and value conflicts read Base, Ours and
        // Theirs; any side other than Base or Ours maps to Theirs.
        return conflict.IsObjectConflict
            ? Export(side switch { MergeSide.Base => conflict.BaseObject, MergeSide.Ours => conflict.OursObject, _ => conflict.TheirsObject })
            : Value(side switch { MergeSide.Base => conflict.Base, MergeSide.Ours => conflict.Ours, _ => conflict.Theirs });
    }
}
