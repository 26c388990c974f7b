using Graft.Gui.Localization;
using Graft.Sdk;

namespace Graft.Gui.ViewModels;

/// <summary>One submenu row that toggles whether a branch group's commits are drawn in the graph
/// (persisted by the <see cref="Modules.BranchGroups"/>). <see cref="IsHidden"/> and
/// <see cref="Text"/> raise PropertyChanged when the groups change so the row stays in sync.</summary>
public sealed class BranchGroupFilterItem : Mvvm.ViewModelBase
{
    private readonly Modules.BranchGroups _groups;
    private readonly BranchGroupContribution _group;

    public BranchGroupFilterItem(Modules.BranchGroups groups, BranchGroupContribution group)
    {
        _groups = groups;
        _group = group;
        // The new state is read fresh from the module at click time, so repeated toggles flip back
        // and forth rather than replaying a captured value.
        ToggleCommand = new Mvvm.RelayCommand(() => _groups.SetHidden(_group.Id, !_groups.IsHidden(_group.Id)));
        // The handler is never removed, so the module holds this row for as long as the module
        // lives.
        groups.Changed += (_, _) => { OnPropertyChanged(nameof(IsHidden)); OnPropertyChanged(nameof(Text)); };
    }

    public bool IsHidden => _groups.IsHidden(_group.Id);

    /// <summary>
    /// The text names the opposite action: a hidden group offers "show", a visible one offers
    /// "hide".
    /// </summary>
    public string Text => Localizer.Current.Format(IsHidden ? "History.ShowGroup" : "History.HideGroup", _group.Title());

    public Mvvm.RelayCommand ToggleCommand { get; }
}
