using Graft.Application.Assets;
using Graft.Core.Diff;
using Graft.Core.Merge;
using Graft.Gui.Mvvm;

namespace Graft.Gui.ViewModels;

/// <summary>
/// One conflict of a structural merge as a card: where it is, what kind it is, the three sides'
/// values, and which side the user picked.
/// </summary>
public sealed class ConflictCardItem : ViewModelBase
{
    private readonly Action<ConflictCardItem> _changed;
    private MergeSide? _choice;

    /// <param name="changed">Called when the user picks a side.</param>
    public ConflictCardItem(MergeConflict conflict, Action<ConflictCardItem> changed)
    {
        ArgumentNullException.ThrowIfNull(conflict);
        ArgumentNullException.ThrowIfNull(changed);
        Conflict = conflict;
        _changed = changed;
        Key = conflict.Path.Value;
        var separator = Key.LastIndexOf('/');
        Title = AssetDiffRowItem.ShortenKeys(separator < 0 ? Key : Key[(separator + 1)..]);
        Location = separator < 0 ? string.Empty : AssetDiffRowItem.ShortenKeys(Key[..separator]);
        Kind = MergeTerms.Kind(conflict.Kind);
        Note = MergeTerms.Explanation(conflict.Kind) ?? MergeTerms.Category(conflict.Category);
        BaseSample = MergeTerms.Of(conflict, MergeSide.Base);
        OurSample = MergeTerms.Of(conflict, MergeSide.Ours);
        TheirSample = MergeTerms.Of(conflict, MergeSide.Theirs);
        if (conflict.IsResolved)
            _choice = conflict.Resolution;
    }

    public MergeConflict Conflict { get; }

    /// <summary>The conflict's model path: the card's identity across re-merges.</summary>
    public string Key { get; }

    /// <summary>The side picked, or null while none is.</summary>
    public MergeSide? Choice => _choice;

    /// <summary>A layout conflict (node positions and the like), which "layout: ours" settles.</summary>
    public bool IsLayout => Conflict.Category == ChangeCategory.Layout;

    /// <summary>The last part of the path.</summary>
    public string Title { get; }

    /// <summary>The whole path.</summary>
    public string TitleTooltip => Key;

    /// <summary>The path above <see cref="Title"/>.</summary>
    public string Location { get; }

    public string Kind { get; }

    public bool HasKind => Kind.Length > 0;

    public string? Note { get; }

    public bool HasNote => !string.IsNullOrEmpty(Note);

    public string BaseSample { get; }

    public string OurSample { get; }

    public string TheirSample { get; }

    /// <summary>The picked side as the card's segmented list orders it: 0 ours, 1 theirs, 2 base, -1 none.</summary>
    public int Side
    {
        get => _choice switch
        {
            MergeSide.Ours => 0,
            MergeSide.Theirs => 1,
            MergeSide.Base => 2,
            _ => -1,
        };
        set
        {
            MergeSide? side = value switch
            {
                0 => MergeSide.Ours,
                1 => MergeSide.Theirs,
                2 => MergeSide.Base,
                _ => null,
            };
            if (side is { } picked)
                Choose(picked);
        }
    }

    public bool UsesBase => _choice == MergeSide.Base;

    public bool UsesOurs => _choice == MergeSide.Ours;

    public bool UsesTheirs => _choice == MergeSide.Theirs;

    /// <summary>Picks <paramref name="side"/>; with <paramref name="raise"/> the merge view is told.</summary>
    public void Choose(MergeSide side, bool raise = true)
    {
        if (_choice == side)
            return;
        _choice = side;
        OnPropertyChanged(nameof(Choice));
        OnPropertyChanged(nameof(Side));
        OnPropertyChanged(nameof(UsesBase));
        OnPropertyChanged(nameof(UsesOurs));
        OnPropertyChanged(nameof(UsesTheirs));
        if (raise)
            _changed(this);
    }
}
