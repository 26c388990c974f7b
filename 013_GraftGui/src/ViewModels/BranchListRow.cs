using Graft.Gui.Localization;

namespace Graft.Gui.ViewModels;

/// <summary>One navigable row of the branch list: a group header, a branch, a tag, a worktree, the
/// "Show more" row, or an in-window action row (fetch, create, stash apply, etc.). Built by
/// <see cref="BranchListBuilder"/>; the view binds to the same surface.</summary>
public sealed class BranchListRow : Mvvm.ViewModelBase
{
    private readonly BranchListActions _actions;
    private bool _isHighlighted;
    private bool _isSelected;
    private int? _laneColor;

    private BranchListRow(BranchListRowKind kind, BranchListActions actions)
    {
        _actions = actions;
        Kind = kind;
        // Each command reads Branch when it runs, not when the row is built; on non-branch rows
        // these commands do nothing.
        ActivateCommand = new Mvvm.RelayCommand(Activate);
        SwitchCommand = new Mvvm.RelayCommand(() =>
        {
            BranchItem? branch = Branch;
            if (branch != null)
                actions.Switch(branch);
        });
        NewBranchHereCommand = new Mvvm.RelayCommand(() =>
        {
            BranchItem? branch = Branch;
            if (branch != null)
                actions.NewBranchHere(branch);
        });
        NewWorktreeHereCommand = new Mvvm.RelayCommand(() =>
        {
            BranchItem? branch = Branch;
            if (branch != null)
                actions.NewWorktreeHere(branch);
        });
        ToggleShownCommand = new Mvvm.RelayCommand(() =>
        {
            BranchItem? branch = Branch;
            if (branch != null)
                actions.ToggleShown(branch);
        });
        ShowOnlyCommand = new Mvvm.RelayCommand(() =>
        {
            BranchItem? branch = Branch;
            if (branch != null)
                actions.ShowOnly(branch);
        });
    }

    public BranchListRowKind Kind { get; }

    public string Text { get; private init; } = string.Empty;

    public string Count { get; private init; } = string.Empty;

    public string GroupKey { get; private init; } = string.Empty;

    public bool IsExpanded { get; private init; } = true;

    /// <summary>Whether this branch row offers the graph show/hide commands: only when the window
    /// supplies <see cref="BranchListActions.IsShownInGraph"/>.</summary>
    public bool HasGraphFilter => IsBranch && _actions.IsShownInGraph != null;

    /// <summary>The graph lane color shown for this row, if any; set by the caller.</summary>
    public int? LaneColor
    {
        get => _laneColor;
        set => SetProperty(ref _laneColor, value);
    }

    /// <summary>Whether this row's branch is shown in the graph — feeds the checkmark. True for
    /// rows without a branch or when the window supplies no graph filter.</summary>
    public bool IsShownInGraph => Branch == null || (_actions.IsShownInGraph?.Invoke(Branch) ?? true);

    /// <summary>Toggle whether this branch is shown in the graph.</summary>
    public Mvvm.RelayCommand ToggleShownCommand { get; }

    /// <summary>Hide every branch in the graph but this one.</summary>
    public Mvvm.RelayCommand ShowOnlyCommand { get; }

    public bool IsHeader => Kind == BranchListRowKind.Header;

    public bool IsBranch => Kind == BranchListRowKind.Branch;

    public bool IsTag => Kind == BranchListRowKind.Tag;

    public bool IsWorktree => Kind == BranchListRowKind.Worktree;

    public bool IsMore => Kind == BranchListRowKind.More;

    public bool IsAction => Kind == BranchListRowKind.Action;

    /// <summary>
    /// Headers and tags are the only rows that cannot be selected; More and action rows can take
    /// selection.
    /// </summary>
    public bool IsSelectable => Kind != BranchListRowKind.Header && Kind != BranchListRowKind.Tag;

    /// <summary>
    /// Only headers get a group key; the current-branch header is built with an empty key and so
    /// stays fixed.
    /// </summary>
    public bool IsCollapsible => GroupKey.Length > 0;

    public BranchItem? Branch { get; private init; }

    public WorktreeItem? Worktree { get; private init; }

    public bool IsCurrent => (Branch?.IsCurrent ?? false) || (Worktree?.IsCurrent ?? false);

    public bool IsOtherBranch => IsBranch && !IsCurrent;

    public bool InOtherWorktree => Branch?.InOtherWorktree ?? false;

    public bool IsRemoteBranch => Branch?.IsRemote ?? false;

    /// <summary>
    /// Any branch grouped by a contribution counts here, whatever the contribution is.
    /// </summary>
    public bool IsAgentBranch => Branch?.IsGrouped ?? false;

    public bool IsHumanBranch => Branch?.IsHuman ?? false;

    public bool IsHighlighted
    {
        get => _isHighlighted;
        set => SetProperty(ref _isHighlighted, value);
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    /// <summary>Branch → the window's branch click, worktree → open it, header → collapse or expand
    /// the group, More → show the rest of the list, action row → the row's own behavior.</summary>
    public Mvvm.RelayCommand ActivateCommand { get; }

    /// <summary>Explicit switch, even for a branch in another worktree.</summary>
    public Mvvm.RelayCommand SwitchCommand { get; }

    public Mvvm.RelayCommand NewBranchHereCommand { get; }

    public Mvvm.RelayCommand NewWorktreeHereCommand { get; }

    /// <summary>Activate this row's behavior; headers toggle their group.</summary>
    public void Activate()
    {
        switch (Kind)
        {
            // The when-guards make activation a no-op for a header without a key, a branch or
            // worktree row missing its item, or an action row without a callback; tags fall
            // through the switch and do nothing.
            case BranchListRowKind.Header when IsCollapsible:
                _actions.ToggleGroup(GroupKey);
                break;
            case BranchListRowKind.Branch when Branch != null:
                _actions.BranchClicked(Branch);
                break;
            case BranchListRowKind.Worktree when Worktree != null:
                _actions.OpenWorktree(Worktree);
                break;
            case BranchListRowKind.More:
                _actions.ShowMore();
                break;
            case BranchListRowKind.Action when ActionCallback != null:
                ActionCallback();
                break;
        }
    }

    private Action? ActionCallback { get; init; }

    public static BranchListRow CreateHeader(
        string text,
        int count,
        string groupKey,
        bool isExpanded,
        BranchListActions actions) =>
        new(BranchListRowKind.Header, actions) { Text = text, Count = count.ToString(global::System.Globalization.CultureInfo.InvariantCulture), GroupKey = groupKey, IsExpanded = isExpanded };

    public static BranchListRow CreateBranch(BranchItem branch, BranchListActions actions) =>
        new(BranchListRowKind.Branch, actions) { Branch = branch, Text = branch.Name };

    public static BranchListRow CreateTag(string name, BranchListActions actions) =>
        new(BranchListRowKind.Tag, actions) { Text = name };

    public static BranchListRow CreateWorktree(WorktreeItem worktree, BranchListActions actions) =>
        new(BranchListRowKind.Worktree, actions) { Worktree = worktree, Text = worktree.Name };

    public static BranchListRow CreateMore(int hidden, BranchListActions actions) =>
        new(BranchListRowKind.More, actions) { Text = Localizer.Current.Format("Branches.ShowMore", hidden) };

    /// <summary>An in-window action row (fetch all, create a branch, apply a stash, …); the window
    /// supplies its behavior and the localized title.</summary>
    public static BranchListRow CreateAction(string text, Action callback, BranchListActions actions) =>
        new(BranchListRowKind.Action, actions) { Text = text, ActionCallback = callback };
}
