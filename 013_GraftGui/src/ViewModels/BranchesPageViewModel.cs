using Avalonia.Media;
using Graft.Gui.Localization;
using Graft.Gui.Mvvm;

namespace Graft.Gui.ViewModels;

/// <summary>
/// Data behind the Branches page (a TabbedPage tab in the non-pinned host): the local,
/// remote and tags lists with the same search box, read off the branch panel that keeps
/// owning its workflows (switch, merge, remote management, dialogs).
/// </summary>
public sealed class BranchesPageViewModel : ViewModelBase
{
    public const int LocalMode = 0;
    public const int RemoteMode = 1;
    public const int TagsMode = 2;

    private readonly BranchesViewModel _branches;
    private readonly HistoryViewModel _history;

    private IReadOnlyList<BranchPageRow> _rows = Array.Empty<BranchPageRow>();
    private string _query = string.Empty;
    private int _mode;
    private BranchPageRow? _selected;

    public BranchesPageViewModel(BranchesViewModel branches, HistoryViewModel history)
    {
        _branches = branches;
        _history = history;
        // Same guards the panel uses: switching and merging need a selected branch
        // other than the current one.
        SwitchCommand = new AsyncRelayCommand(
            () => _selected?.Branch is { } b ? _branches.RequestSwitchAsync(b) : Task.CompletedTask,
            () => _selected?.Branch is { IsCurrent: false });
        MergeCommand = new AsyncRelayCommand(
            () => _selected?.Branch is { } b ? _branches.MergeIntoCurrentAsync(b) : Task.CompletedTask,
            () => _selected?.Branch is { IsCurrent: false });
        NewBranchCommand = new RelayCommand(() => _branches.ShowBranchDialog(SelectedBranch));
        NewWorktreeCommand = new RelayCommand(() => _branches.ShowWorktreeDialog(SelectedBranch));

        // The branch panel rebuilds after every refresh; the two cases where its event fires
        // without a refresh (search text, filter RevLists) repeat its own simple filters here.
        branches.Refreshed += (_, _) => Rebuild();
        // Lane colours and commit lookup in each row come from the history, so rows are rebuilt
        // when its chips or loading state change.
        history.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(HistoryViewModel.ChipRows) or nameof(HistoryViewModel.IsLoading))
                Rebuild();
        };
        // Tracking text is localized on read and must be re-raised when the language changes.
        Localizer.Current.PropertyChanged += (_, _) => OnPropertyChanged(nameof(TrackingText));
    }

    /// <summary>The branch panel behind the page: its fetch, pull and push run from the page's header.</summary>
    public BranchesViewModel Branches => _branches;

    public AsyncRelayCommand SwitchCommand { get; }
    public AsyncRelayCommand MergeCommand { get; }
    public RelayCommand NewBranchCommand { get; }
    public RelayCommand NewWorktreeCommand { get; }

    /// <summary>Tab selection (0 local, 1 remote, 2 tags) bound from the page header.</summary>
    public int Mode
    {
        get => _mode;
        set
        {
            // Negative values are ignored, so an unselected tab header (-1) leaves the current
            // list in place; values above 2 fall back to the local list.
            if (value < 0)
                return;
            if (SetProperty(ref _mode, value))
                Rebuild();
        }
    }

    /// <summary>Shared search box text, same matching as the panel.</summary>
    public string Query
    {
        get => _query;
        set
        {
            // Null from the binding is stored as empty, which matches every row.
            if (SetProperty(ref _query, value ?? string.Empty))
                Rebuild();
        }
    }

    public string LocalTabText => Localizer.Current["BranchPage.Local"] + "  " + _branches.VisibleLocalBranches.Count;
    public string RemoteTabText => Localizer.Current["BranchPage.Remote"] + "  " + _branches.VisibleRemoteBranches.Count;
    public string TagsTabText => Localizer.Current["BranchPage.Tags"] + "  " + _branches.Tags.Count;

    public IReadOnlyList<BranchPageRow> Rows
    {
        get => _rows;
        private set => SetProperty(ref _rows, value);
    }

    public BranchPageRow? Selected
    {
        get => _selected;
        set
        {
            if (SetProperty(ref _selected, value))
            {
                OnPropertyChanged(nameof(HasSelectedBranch));
                OnPropertyChanged(nameof(TrackingText));
                SwitchCommand.RaiseCanExecuteChanged();
                MergeCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool HasSelectedBranch => SelectedBranch is not null;

    /// <summary>
    /// Tags have no branch, so a selected tag yields empty tracking text and disables switch and
    /// merge.
    /// </summary>
    public string TrackingText => SelectedBranch switch
    {
        null => string.Empty,
        { IsRemote: true } => Localizer.Current["Branches.RemoteBranch"],
        { Upstream: null } => Localizer.Current["Branches.NoUpstream"],
        { } b => Localizer.Current.Format("Branches.Tracks", b.Upstream!, b.Branch.Ahead, b.Branch.Behind),
    };

    public bool IsEmpty => _rows.Count == 0;

    private BranchItem? SelectedBranch => _selected?.Branch;

    private void Rebuild()
    {
        // Each space-separated word must occur somewhere in the name, in any order and ignoring
        // case, so "fix ui" matches "ui-fix".
        var words = _query.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        IEnumerable<BranchPageRow> rows = _mode switch
        {
            // Current branch first on the local list, like the switch dialog.
            TagsMode => _branches.Tags
                .Where(t => words.All(w => t.Contains(w, StringComparison.OrdinalIgnoreCase)))
                .Select(t => new BranchPageRow(t, null, null, null)),
            RemoteMode => _branches.VisibleRemoteBranches
                .Where(b => words.All(w => b.Name.Contains(w, StringComparison.OrdinalIgnoreCase)))
                .Select(Row),
            _ => _branches.VisibleLocalBranches
                .Where(b => words.All(w => b.Name.Contains(w, StringComparison.OrdinalIgnoreCase)))
                .OrderByDescending(b => b.IsCurrent)
                .Select(Row),
        };
        // The selection is restored by name because rows are new objects after each rebuild; if
        // the name is gone the first row is selected, and with no rows nothing is.
        var previous = _selected?.Name;
        Rows = [.. rows];
        Selected = _rows.FirstOrDefault(r => r.Name == previous) ?? _rows.FirstOrDefault();
        // IsEmpty and the tab counts are computed, so they must be raised by hand after every
        // rebuild.
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(LocalTabText));
        OnPropertyChanged(nameof(RemoteTabText));
        OnPropertyChanged(nameof(TagsTabText));
    }

    private BranchPageRow Row(BranchItem branch)
        => new(branch.Name, branch, _history.LaneColorOf(branch.CommitHash), _history.FindCommit(branch.CommitHash));
}
