/*
 * Drives a paged commit graph for the attached repository session, next to a branch panel built
 * from the branch list view model's live data. Attach stores the session, waits for the branch
 * list's first load, then reloads; each reload bumps a generation counter, ends the previous
 * history session, resets layout and metrics, picks start tips from the branches not hidden, and
 * reads the first page along with unpushed hashes and stashes. Page reads run one after another
 * through RunPageAsync, and ApplyPage lays out each commit, inserts stash nodes and shows the rows
 * that match the search. Hiding branches, group changes and changed branch tips rebuild the panel
 * and reload with the selection kept, while commit commands act on the selected commit through the
 * branch list view model.
 */
using System.Collections.ObjectModel;
using Graft.Application.Repositories;
using Graft.Core.Git;
using Graft.Core.Git.Graph;
using Graft.Gui.Mvvm;
using Graft.Gui.Localization;
using Microsoft.Extensions.Logging;

namespace Graft.Gui.ViewModels;

public sealed partial class HistoryViewModel : ViewModelBase
{
    /// <summary>
    /// Number of commits asked for by every page read, both the first page of a reload and each
    /// load-more page.
    /// </summary>
    public const int PageSize = 200;

    private readonly ILogger<HistoryViewModel> _logger;
    private readonly BranchesViewModel _branches;
    private readonly BranchListActions _panelActions;
    /// <summary>
    /// Every row laid out so far, stash nodes included, in page order; Commits holds only the
    /// subset matching the search text, so a new search can refill it from here without reading
    /// again.
    /// </summary>
    private readonly List<CommitItem> _all = [];
    /// <summary>
    /// Keys of collapsed panel groups, starting with "tags" folded; ToggleGroup flips membership
    /// and the set is handed to BranchListBuilder on each rebuild.
    /// </summary>
    private readonly HashSet<string> _collapsed = ["tags"];
    /// <summary>
    /// Branch keys hidden from the graph, built by Key as "L:" or "R:" plus the name, so a local
    /// and a remote branch with the same name are hidden separately.
    /// </summary>
    private readonly HashSet<string> _hidden = new(StringComparer.Ordinal);
    /// <summary>
    /// Guards _pageTail so reading the tail and replacing it with a new gate happen as one step.
    /// </summary>
    private readonly Lock _pageLock = new();
    /// <summary>
    /// Completion of the last queued page read; each new read waits on it before touching the
    /// history session.
    /// </summary>
    private Task _pageTail = Task.CompletedTask;
    /// <summary>
    /// Placeholder layout; ReloadAsync replaces it with a fresh one before any page is applied.
    /// </summary>
    private CommitGraphLayout _layout = new(8, null);
    /// <summary>
    /// Hashes reported unpushed by the session, read once per reload and passed to the layout for
    /// every commit row.
    /// </summary>
    private IReadOnlySet<string> _unpushed = new HashSet<string>();
    /// <summary>
    /// Stashes not yet placed in the graph; PlaceStashes removes each one as it places it.
    /// </summary>
    private List<GitStashEntry> _stashes = [];
    private TagDialogViewModel? _tagDialog;
    private readonly Graft.Gui.Modules.BranchGroups? _groups;
    private IReadOnlyList<BranchGroupFilterItem>? _groupFilters;
    private RepositorySession? _session;
    private GitHistorySession? _history;
    private bool _hasMore;
    private bool _isLoading;
    /// <summary>
    /// Count of page loads in flight, changed with Interlocked; IsLoading follows whether it is
    /// above zero.
    /// </summary>
    private int _pagesLoading;
    private string? _error;
    private string _searchText = string.Empty;
    private string _branchQuery = string.Empty;
    private CommitItem? _selectedCommit;
    private CommitItem? _pendingReset;
    private bool _showAllRemote;
    /// <summary>
    /// Name and remote flag rather than a BranchItem, so SelectedBranch looks the branch up again
    /// in the current lists after each refresh.
    /// </summary>
    private (string Name, bool Remote)? _selectedBranchKey;
    /// <summary>
    /// Tip signature of the branch list at the last reload; a branch refresh only reloads the graph
    /// when the signature differs.
    /// </summary>
    private string? _loadedSignature;
    /// <summary>
    /// True while AttachAsync runs, so branch refreshes during the first load do not start a second
    /// reload.
    /// </summary>
    private bool _initializing;
    /// <summary>
    /// Bumped by every reload; page reads capture it and drop their page when it has moved on.
    /// </summary>
    private int _generation;

    public HistoryViewModel(
        ILogger<HistoryViewModel> logger,
        CommitDetailsViewModel details,
        BranchesViewModel branches)
    {
        _logger = logger;
        Details = details;
        _branches = branches;
        // Load more can run only while the last page reported more commits; the HasMore setter
        // re-evaluates this.
        LoadMoreCommand = new AsyncRelayCommand(
            LoadNextPageAsync,
            () => _hasMore);
        RefreshCommand = new AsyncRelayCommand(
            RefreshAsync,
            () => _session is not null);
        NewBranchCommand = new RelayCommand(
            () => _branches.ShowBranchDialog(SelectedBranch),
            () => _session is not null);
        NewWorktreeCommand = new RelayCommand(
            () => _branches.ShowWorktreeDialog(null),
            () => _session is not null);
        // The commit commands below can run only while a commit is selected and a session is
        // attached.
        CheckoutCommitCommand = new AsyncRelayCommand(
            () => _branches.CheckoutCommitAsync(_selectedCommit!.Commit.Hash, _selectedCommit.ShortHash),
            HasSelection);
        NewBranchHereCommand = new RelayCommand(
            () => _branches.ShowBranchDialogAt(_selectedCommit!.Commit.Hash, _selectedCommit.ShortHash),
            HasSelection);
        // Cherry-pick and revert use IsPlainSelection, so merge commits leave them disabled.
        CherryPickCommand = new AsyncRelayCommand(
            () => _branches.ReplayCommitAsync(GitReplayKind.CherryPick, _selectedCommit!.Commit.Hash, _selectedCommit.ShortHash),
            IsPlainSelection);
        RevertCommand = new AsyncRelayCommand(
            () => _branches.ReplayCommitAsync(GitReplayKind.Revert, _selectedCommit!.Commit.Hash, _selectedCommit.ShortHash),
            IsPlainSelection);
        // Reset is two steps: this only stores the commit as PendingReset, which opens the
        // confirmation; one of the three mode commands or cancel settles it. It also needs a
        // current branch.
        RequestResetCommand = new RelayCommand(
            () => PendingReset = _selectedCommit,
            () => HasSelection() && _branches.HasCurrentBranch);
        ResetSoftCommand = new AsyncRelayCommand(() => ResetAsync(GitResetMode.Soft));
        ResetMixedCommand = new AsyncRelayCommand(() => ResetAsync(GitResetMode.Mixed));
        ResetHardCommand = new AsyncRelayCommand(() => ResetAsync(GitResetMode.Hard));
        CancelResetCommand = new RelayCommand(() => PendingReset = null);
        NewTagHereCommand = new RelayCommand(OpenTagDialog, HasSelection);
        // Callbacks that BranchListBuilder wires into each panel row.
        _panelActions = new BranchListActions
        {
            BranchClicked = SelectBranch,
            Switch = branch => _ = _branches.RequestSwitchAsync(branch),
            NewBranchHere = branch => _branches.ShowBranchDialog(branch),
            NewWorktreeHere = branch => _branches.ShowWorktreeDialog(branch),
            OpenWorktree = _branches.OpenWorktree,
            ToggleGroup = ToggleGroup,
            ShowMore = () =>
            {
                // Lifts the remote row limit for the rest of this view model's life and rebuilds
                // the panel.
                _showAllRemote = true;
                RebuildPanel();
            },
            IsShownInGraph = branch => !IsHidden(branch),
            ToggleShown = branch =>
            {
                // Remove returns false when the key was not hidden, so the branch is hidden
                // instead; either way the panel rebuilds and the graph reloads.
                if (!_hidden.Remove(Key(branch)))
                {
                    _hidden.Add(Key(branch));
                }
                ApplyFilter();
            },
            ShowOnly = branch =>
            {
                // Hides every branch but the clicked one: with local main and dev and remote
                // origin/main, clicking dev leaves "L:main" and "R:origin/main" in the set.
                _hidden.Clear();
                _hidden.UnionWith(AllBranches()
                    .Select(Key)
                    .Where(k => k != Key(branch)));
                ApplyFilter();
            }
        };
        // Clears only this view model's hidden keys; branches hidden through groups stay hidden
        // because IsHidden also asks the groups.
        ShowAllCommand = new RelayCommand(() =>
        {
            _hidden.Clear();
            ApplyFilter();
        });
        // With every key hidden, ComputeStarts finds no tip among the branches and returns null.
        HideAllCommand = new RelayCommand(() =>
        {
            _hidden.UnionWith(AllBranches().Select(Key));
            ApplyFilter();
        });
        // Branch refreshes keep the panel, the selected branch and the graph in step; the first
        // RebuildPanel fills the panel from whatever branch data exists already.
        _branches.Refreshed += OnBranchesRefreshed;
        RebuildPanel();
    }

    public ObservableCollection<CommitItem> Commits { get; } = [];
    public CommitDetailsViewModel Details { get; }
    public CommitGraphMetrics GraphMetrics { get; } = new();

    /// <summary>
    /// The panel's non-remote branch rows, for the branch chips of the graph.
    /// </summary>
    public IReadOnlyList<BranchListRow> ChipRows { get; private set; } = Array.Empty<BranchListRow>();

    public CommitItem? SelectedCommit
    {
        get => _selectedCommit;
        set
        {
            // Only a real change loads the details, not awaited, and updates the commands that
            // depend on the selection.
            if (SetProperty(ref _selectedCommit, value))
            {
                Details.ShowAsync(value);
                CheckoutCommitCommand.RaiseCanExecuteChanged();
                NewBranchHereCommand.RaiseCanExecuteChanged();
                CherryPickCommand.RaiseCanExecuteChanged();
                RevertCommand.RaiseCanExecuteChanged();
                NewTagHereCommand.RaiseCanExecuteChanged();
                RequestResetCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public RelayCommand ShowAllCommand { get; }

    /// <summary>
    /// Any change to the groups rebuilds the panel and reloads the graph with the selection kept.
    /// </summary>
    public Graft.Gui.Modules.BranchGroups? Groups
    {
        get => _groups;
        init
        {
            _groups = value;
            if (value is not null)
            {
                value.Changed += (_, _) => ApplyFilter();
            }
        }
    }

    /// <summary>
    /// Built on first read and cached in _groupFilters; without groups it is an empty list.
    /// </summary>
    public IReadOnlyList<BranchGroupFilterItem> GroupFilters =>
        _groupFilters ??= _groups is not null
            ? [.. _groups.Groups.Select(g => new BranchGroupFilterItem(_groups, g))]
            : [];

    public RelayCommand HideAllCommand { get; }

    public AsyncRelayCommand LoadMoreCommand { get; }
    public AsyncRelayCommand CheckoutCommitCommand { get; }
    public RelayCommand NewBranchHereCommand { get; }
    public AsyncRelayCommand CherryPickCommand { get; }
    public AsyncRelayCommand RevertCommand { get; }
    public RelayCommand RequestResetCommand { get; }
    public AsyncRelayCommand ResetSoftCommand { get; }
    public AsyncRelayCommand ResetMixedCommand { get; }
    public AsyncRelayCommand ResetHardCommand { get; }
    public RelayCommand CancelResetCommand { get; }
    public RelayCommand NewTagHereCommand { get; }

    public TagDialogViewModel? TagDialog
    {
        get => _tagDialog;
        private set
        {
            if (SetProperty(ref _tagDialog, value))
            {
                OnPropertyChanged(nameof(IsTagDialogOpen));
            }
        }
    }

    public bool IsTagDialogOpen => _tagDialog is not null;

    /// <summary>
    /// Session and selection are captured first so the dialog gets the values checked here.
    /// </summary>
    private void OpenTagDialog()
    {
        var session = _session;
        var selection = _selectedCommit;
        if (session is null || selection is null)
        {
            return;
        }
        TagDialog = new TagDialogViewModel(
            session,
            selection.Commit.Hash,
            selection.ShortHash,
            created =>
            {
                // The dialog is closed in every case; only a created tag refreshes the branch list
                // and the history, both fire-and-forget.
                TagDialog = null;
                if (created)
                {
                    _ = _branches.RefreshAsync();
                    _ = RefreshCommand.ExecuteAsync();
                }
            });
    }
    public CommitItem? PendingReset
    {
        get => _pendingReset;
        private set
        {
            if (SetProperty(ref _pendingReset, value))
            {
                OnPropertyChanged(nameof(IsResetConfirmOpen));
                OnPropertyChanged(nameof(ResetPrompt));
            }
        }
    }

    public bool IsResetConfirmOpen => _pendingReset is not null;

    /// <summary>
    /// The prompt names "HEAD" when the branch list reports no current branch name.
    /// </summary>
    public string ResetPrompt => _pendingReset is null
        ? string.Empty
        : Localizer.Current.Format("History.ResetPrompt",
            _branches.CurrentBranchName ?? "HEAD",
            _pendingReset.ShortHash);

    /// <summary>
    /// A page is loading while the graph already has commits — the initial
    /// load is covered by the full overlay instead.
    /// </summary>
    public bool IsLoadingMore => _isLoading && _all.Count > 0;
    public AsyncRelayCommand RefreshCommand { get; }
    public RelayCommand NewBranchCommand { get; }
    public RelayCommand NewWorktreeCommand { get; }

    public bool HasMore
    {
        get => _hasMore;
        private set
        {
            if (SetProperty(ref _hasMore, value))
            {
                LoadMoreCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            if (SetProperty(ref _isLoading, value))
            {
                OnPropertyChanged(nameof(IsLoadingMore));
            }
        }
    }

    public string? Error { get => _error; private set => SetProperty(ref _error, value); }

    public string SearchText
    {
        get => _searchText;
        set
        {
            if (SetProperty(ref _searchText, value))
            {
                RebuildVisible();
            }
        }
    }

    /// <summary>Filters the branch panel's local and remote sections.</summary>
    public string BranchQuery
    {
        get => _branchQuery;
        set
        {
            if (SetProperty(ref _branchQuery, value))
            {
                RebuildPanel();
            }
        }
    }

    /// <summary>The branch whose history the graph shows; null shows all.</summary>
    public BranchItem? SelectedBranch =>
        _selectedBranchKey is { } key
            ? (key.Remote ? _branches.RemoteBranches : _branches.LocalBranches)
                .FirstOrDefault(b => b.Name == key.Name)
            : null;

    public bool IsPanelEmpty => PanelRows.Count == 0;

    public ObservableCollection<BranchListRow> PanelRows { get; } = [];

    public GitHistorySession? HistorySession => _history;

    /// <summary>
    /// Linear search over every loaded row, including stash nodes and rows hidden by the search
    /// text.
    /// </summary>
    public CommitItem? FindCommit(string hash) =>
        _all.FirstOrDefault(c => c.Commit.Hash == hash);

    /// <summary>
    /// Null when the commit is not loaded yet.
    /// </summary>
    public int? LaneColorOf(string hash) => FindCommit(hash)?.Graph.ColorIndex;

    /// <summary>
    /// Per-repository state is reset here before the async load, so hidden keys and the branch
    /// selection of a previous repository do not carry over.
    /// </summary>
    public void Attach(RepositorySession session)
    {
        _session = session;
        EndHistorySession();
        _selectedBranchKey = null;
        _hidden.Clear();
        _loadedSignature = null;
        Details.Attach(session);
        RefreshCommand.RaiseCanExecuteChanged();
        NewBranchCommand.RaiseCanExecuteChanged();
        NewWorktreeCommand.RaiseCanExecuteChanged();
        OnPropertyChanged(nameof(SelectedBranch));
        // Fire-and-forget: the load continues after Attach returns.
        _ = AttachAsync();
    }

    private async Task AttachAsync()
    {
        // The graph runs on the branch list's live data and waits for its
        // first load instead of racing it with a second set of reads.
        _initializing = true;
        try
        {
            // Waits for the branch list so start tips and the main tip come from loaded branches.
            await _branches.EnsureLoadedAsync();
            await ReloadAsync(keepSelection: false);
        }
        finally
        {
            _initializing = false;
        }
    }

    /// <summary>
    /// Refreshes branches and forced worktree changes first, so the reload computes starts from
    /// fresh tips; the selection is not kept.
    /// </summary>
    private async Task RefreshAsync()
    {
        await _branches.RefreshAsync();
        await _branches.RefreshWorktreeChangesAsync(force: true);
        await ReloadAsync(keepSelection: false);
    }

    public Task RefreshWorktreeChangesAsync() => _branches.RefreshWorktreeChangesAsync();

    private async Task ReloadAsync(bool keepSelection)
    {
        // Incremented first so any page read still in flight sees a stale generation and drops its
        // page.
        _generation++;
        EndHistorySession();
        // The hash is captured before SelectedCommit is cleared just below.
        var keepHash = keepSelection ? SelectedCommit?.Commit.Hash : null;
        SelectedCommit = null;
        _all.Clear();
        Commits.Clear();
        // The new layout is given the main branch tip found by MainTip.
        _layout = new CommitGraphLayout(7, MainTip());
        GraphMetrics.Reset();
        GraphMetrics.HighlightColor = null;
        HasMore = false;
        Error = null;
        // Recorded now so a later branch refresh with the same tips does not reload again.
        _loadedSignature = _branches.TipsSignature;
        var starts = ComputeStarts();
        var generationAtRead = _generation;
        _unpushed = new HashSet<string>();
        _stashes = [];
        var session = _session;
        // Unpushed and stash reads start here and run alongside the history read; they are awaited
        // only inside the page callback.
        var unpushedRead = session?.ReadUnpushedAsync()
            ?? Task.FromResult<IReadOnlySet<string>>(new HashSet<string>());
        var stashRead = ReadStashesAsync();
        // Observe both reads before the page read settles: the await below
        // can end the reload with a page failure, leaving them unawaited and
        // their faults unobserved.
        ObserveFailure(unpushedRead);
        ObserveFailure(stashRead);
        await LoadFirstPageAsync(session, starts, unpushedRead, stashRead, generationAtRead);
        if (generationAtRead != _generation)
        {
            // A reload started while awaiting this one owns the selection.
            return;
        }
        // A kept selection that is still shown wins over the branch tip.
        if (keepHash is not null && Commits.FirstOrDefault(c => c.Commit.Hash == keepHash) is { } kept)
        {
            SelectedCommit = kept;
        }
        else if (SelectedBranch is not null)
        {
            // Otherwise a selected branch gets its tip selected and its lane highlighted.
            SelectTip();
        }
    }

    private async Task LoadFirstPageAsync(
        RepositorySession? session,
        IReadOnlyList<string>? starts,
        Task<IReadOnlySet<string>> unpushedRead,
        Task<IReadOnlyList<GitStashEntry>> stashRead,
        int generation)
    {
        if (session is null)
        {
            return;
        }
        // If the session changed while this was being set up, the new history session is disposed
        // at once and never stored.
        var history = session.OpenHistorySession(starts, GitHistoryFilter.None);
        if (!ReferenceEquals(session, _session))
        {
            _ = DisposeSessionAsync(history);
            return;
        }
        _history = history;
        // Paired with EndLoading in the finally block, so the counter stays balanced on failure.
        BeginLoading();
        try
        {
            await RunPageAsync(async () =>
            {
                // Checked before and after the read: RunPageAsync can wait behind earlier pages,
                // and another reload can start during the read itself.
                if (generation != _generation || !ReferenceEquals(history, _history))
                {
                    return;
                }
                var page = await history.ReadPageAsync(PageSize, CancellationToken.None);
                if (generation != _generation || !ReferenceEquals(history, _history))
                {
                    return;
                }
                // Unpushed hashes and stashes are set before ApplyPage because the layout and
                // PlaceStashes use them for this page.
                _unpushed = await unpushedRead;
                _stashes = [.. await stashRead];
                ApplyPage(page);
            });
        }
        catch (Exception exception) when (exception is GitCommandFailedException or InvalidDataException)
        {
            // A failed read shows a localized error and turns load-more off; a disposed session
            // only logs the dropped page.
            LogPageFailed(exception);
            Error = Localizer.Current["History.ReadFailed"];
            HasMore = false;
        }
        catch (ObjectDisposedException)
        {
            LogPageDropped();
        }
        finally
        {
            EndLoading();
        }
    }

    private void BeginLoading()
    {
        // Only the step from 0 to 1 sets IsLoading: a first page and a load-more overlapping count
        // 1 then 2, and IsLoading turns false only when the count returns to 0.
        if (Interlocked.Increment(ref _pagesLoading) == 1)
        {
            IsLoading = true;
        }
    }

    private void EndLoading()
    {
        if (Interlocked.Decrement(ref _pagesLoading) == 0)
        {
            IsLoading = false;
        }
    }

    private void EndHistorySession()
    {
        // The field is cleared before disposal so page reads comparing against _history drop their
        // results.
        var old = _history;
        _history = null;
        if (old is not null)
        {
            _ = DisposeSessionAsync(old);
        }
    }

    /// <summary>
    /// Callers do not await this; disposal runs on its own.
    /// </summary>
    private static async Task DisposeSessionAsync(GitHistorySession history) =>
        await history.DisposeAsync().ConfigureAwait(false);

    /// <summary>
    /// The continuation runs only on a fault and reads Exception, which marks the fault as
    /// observed.
    /// </summary>
    private static void ObserveFailure(Task task) =>
        _ = task.ContinueWith(
            t => t.Exception,
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted,
            TaskScheduler.Default);

    /// <summary>
    /// Picks the local branch tracking the default remote branch, else that remote branch; with no
    /// default remote, local "main", then "master", then the current branch. An empty hash gives
    /// null.
    /// </summary>
    private string? MainTip()
    {
        var locals = _branches.LocalBranches;
        var defaultRemote = _branches.RemoteBranches.FirstOrDefault(b => b.Branch.IsDefault);
        var branch = defaultRemote is not null
            ? locals.FirstOrDefault(b => b.Name == defaultRemote.LocalName) ?? defaultRemote
            : locals.FirstOrDefault(b => b.Name == "main")
                ?? locals.FirstOrDefault(b => b.Name == "master")
                ?? locals.FirstOrDefault(b => b.IsCurrent);
        return branch?.CommitHash is { Length: > 0 } main ? main : null;
    }

    /// <summary>
    /// With nothing hidden the branch list's AllTips are used; otherwise the tips of shown
    /// branches, empty hashes dropped and duplicates removed, so main and origin/main on one hash
    /// give a single start.
    /// </summary>
    private IReadOnlyList<string>? ComputeStarts()
    {
        var branches = AllBranches().ToList();
        IReadOnlyList<string> starts = branches.Exists(IsHidden)
            ? branches
                .Where(b => !IsHidden(b))
                .Select(b => b.CommitHash)
                .Where(h => h.Length > 0)
                .Distinct(StringComparer.Ordinal)
                .ToArray()
            : _branches.AllTips;
        // No starts gives null rather than an empty list.
        if (starts.Count is 0)
        {
            return null;
        }
        // Detached HEAD has no branch among the starts, so HEAD itself is added.
        if (_branches.IsDetached)
        {
            starts = [.. starts, "HEAD"];
        }
        return starts;
    }

    /// <summary>
    /// Uses the same "L:" and "R:" prefixes as Key, plus group hiding; labels of any other kind are
    /// always shown.
    /// </summary>
    private bool IsRefShown(GitRefLabel label) => label.Kind switch
    {
        GitRefKind.Branch => !_hidden.Contains("L:" + label.Name)
            && !(_groups?.IsBranchHidden(label.Name, false) ?? false),
        GitRefKind.RemoteBranch => !_hidden.Contains("R:" + label.Name)
            && !(_groups?.IsBranchHidden(label.Name, true) ?? false),
        _ => true
    };

    private bool IsHidden(BranchItem branch) =>
        _hidden.Contains(Key(branch))
        || (_groups?.IsBranchHidden(branch.Name, branch.IsRemote) ?? false);

    /// <summary>
    /// True when the label's branch belongs to some group; other label kinds never do.
    /// </summary>
    private bool IsGrouped(GitRefLabel label) => label.Kind switch
    {
        GitRefKind.Branch => _groups?.GroupOf(label.Name, false) is not null,
        GitRefKind.RemoteBranch => _groups?.GroupOf(label.Name, true) is not null,
        _ => false
    };

    private IEnumerable<BranchItem> AllBranches() =>
        _branches.LocalBranches.Concat(_branches.RemoteBranches);

    private static string Key(BranchItem branch) =>
        (branch.IsRemote ? "R:" : "L:") + branch.Name;

    /// <summary>
    /// The panel is rebuilt first; without a session there is no graph to reload.
    /// </summary>
    private void ApplyFilter()
    {
        RebuildPanel();
        if (_session is not null)
        {
            _ = ReloadAsync(keepSelection: true);
        }
    }

    public Task LoadNextPageAsync() => LoadPageAsync();

    /// <summary>
    /// Session, history and generation are captured before queuing, and compared again once the
    /// page's turn comes.
    /// </summary>
    private async Task LoadPageAsync()
    {
        var session = _session;
        var history = _history;
        if (session is null || history is null)
        {
            return;
        }
        var generation = _generation;
        BeginLoading();
        try
        {
            await RunPageAsync(async () =>
            {
                if (!ReferenceEquals(session, _session)
                    || !ReferenceEquals(history, _history)
                    || generation != _generation)
                {
                    return;
                }
                var page = await history.ReadPageAsync(PageSize, CancellationToken.None);
                if (!ReferenceEquals(session, _session)
                    || !ReferenceEquals(history, _history)
                    || generation != _generation)
                {
                    return;
                }
                ApplyPage(page);
            });
        }
        catch (Exception exception) when (exception is GitCommandFailedException or InvalidDataException)
        {
            LogPageFailed(exception);
            Error = Localizer.Current["History.ReadFailed"];
            HasMore = false;
        }
        catch (ObjectDisposedException)
        {
            // The session ended between the check and the read.
            LogPageDropped();
        }
        finally
        {
            EndLoading();
        }
    }

    /// <summary>
    /// Runs one page under the single-flight lock: a request that starts
    /// while another is in flight waits its turn, so back-to-back page
    /// requests (load more, and the catch-up page after the initial one)
    /// can never read the shared session concurrently.
    /// </summary>
    private async Task RunPageAsync(Func<Task> load)
    {
        // RunContinuationsAsynchronously keeps the next waiting page from running inline inside
        // SetResult below.
        var gate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Task previous;
        lock (_pageLock)
        {
            previous = _pageTail;
            _pageTail = gate.Task;
        }
        // The awaited tail only ever completes successfully, since each gate is set in a finally,
        // so a failed page never fails the pages queued after it.
        await previous;
        try
        {
            await load();
        }
        finally
        {
            // Set in finally so a failing or dropped page still lets the next one run.
            gate.SetResult();
        }
    }

    private void ApplyPage(GitHistoryPage page)
    {
        // One timestamp is shared by all rows of the page.
        var now = DateTimeOffset.Now;
        foreach (var info in page.Commits)
        {
            // Stashes on this commit are laid out first, so their nodes sit directly above its
            // row.
            PlaceStashes(info.Hash, now);
            var row = _layout.Add(info.Hash, info.Parents, _unpushed.Contains(info.Hash));
            GraphMetrics.Fit(row.MinLane, row.MaxLane);
            var item = new CommitItem(
                info,
                row,
                GraphMetrics,
                now,
                IsRefShown,
                IsGrouped);
            _all.Add(item);
            // Rows not matching the search are kept in _all only, so changing the search can show
            // them later.
            if (item.Matches(_searchText))
            {
                Commits.Add(item);
            }
        }
        HasMore = page.HasMore;
        // The current highlight is reapplied so new rows get their dim or highlight state, and
        // panel rows whose tips just loaded get their lane colors.
        ApplyHighlight(GraphMetrics.HighlightColor);
        MarkLaneColors();
        LogPageLoaded(page.Commits.Count, _all.Count);
    }

    private void OnBranchesRefreshed(object? sender, EventArgs e)
    {
        // The panel and selected branch update on every refresh, even when the graph does not
        // reload.
        RebuildPanel();
        OnPropertyChanged(nameof(SelectedBranch));
        // Only a change of the branch tips reloads the graph; during the
        // initial load the reload is left to AttachAsync.
        if (_session is not null
            && !_initializing
            && _branches.HasCurrentBranch
            && _branches.TipsSignature != _loadedSignature)
        {
            _ = ReloadAsync(keepSelection: true);
        }
    }

    private void SelectBranch(BranchItem branch)
    {
        // Clicking the branch that is already selected clears the selection instead.
        if (_selectedBranchKey is { } key
            && key.Name == branch.Name
            && key.Remote == branch.IsRemote)
        {
            ClearSelectedBranch();
            return;
        }
        SetSelectedBranch(branch);
        SelectTip();
    }

    public void ClearSelectedBranch()
    {
        _selectedBranchKey = null;
        OnPropertyChanged(nameof(SelectedBranch));
        MarkSelectedRow();
        // A null highlight clears both flags on every row.
        ApplyHighlight(null);
    }

    private void SetSelectedBranch(BranchItem branch)
    {
        _selectedBranchKey = (branch.Name, branch.IsRemote);
        OnPropertyChanged(nameof(SelectedBranch));
        MarkSelectedRow();
    }

    private void SelectTip()
    {
        // The tip is looked up among all rows but selected only if the search shows it; the lane
        // highlight applies either way, and a tip not loaded yet clears both.
        var tip = SelectedBranch?.CommitHash;
        var item = tip is null ? null : _all.FirstOrDefault(c => c.Commit.Hash == tip);
        SelectedCommit = item is not null && Commits.Contains(item) ? item : null;
        ApplyHighlight(item?.Graph.ColorIndex);
    }

    private bool HasSelection() => _selectedCommit is not null && _session is not null;

    // Merge commits need a -m parent, which the GUI does not choose.
    private bool IsPlainSelection() => HasSelection() && !_selectedCommit!.Graph.IsMerge;

    /// <summary>
    /// PendingReset is cleared before the reset runs, so the confirmation closes; with nothing
    /// pending the command does nothing.
    /// </summary>
    private async Task ResetAsync(GitResetMode mode)
    {
        var commit = _pendingReset;
        if (commit is null)
        {
            return;
        }
        PendingReset = null;
        await _branches.ResetToAsync(commit.Commit.Hash, mode, commit.ShortHash);
    }

    /// <summary>
    /// Only a failed git command is caught; it logs and yields no stashes.
    /// </summary>
    private async Task<IReadOnlyList<GitStashEntry>> ReadStashesAsync()
    {
        var session = _session;
        if (session is null)
        {
            return [];
        }
        try
        {
            return await session.ListStashesAsync();
        }
        catch (GitCommandFailedException exception)
        {
            // Stashes are a display extra: the graph loads without them.
            LogPageFailed(exception);
            return [];
        }
    }

    /// <summary>
    /// Places every stash whose base commit is <paramref name="baseHash"/>
    /// as a synthetic node directly above it, before the commit's own row.
    /// The match consumes the stash, so each entry lands on exactly one row
    /// across all pages.
    /// </summary>
    private void PlaceStashes(string baseHash, DateTimeOffset now)
    {
        // ToList copies the matches so removing entries does not change the sequence being walked.
        foreach (var entry in _stashes.Where(s => s.BaseHash == baseHash).ToList())
        {
            _stashes.Remove(entry);
            var message = entry.Message;
            // The stash becomes a commit whose only parent is its base commit, labeled with its
            // selector as a stash ref.
            var info = new GitCommitInfo(
                entry.Hash,
                [baseHash],
                entry.Branch ?? string.Empty,
                string.Empty,
                entry.Date,
                message,
                message,
                [new GitRefLabel(entry.Selector, GitRefKind.Stash)]);
            // Passes true where commit rows pass whether they are unpushed.
            var row = _layout.Add(entry.Hash, [baseHash], true);
            GraphMetrics.Fit(row.MinLane, row.MaxLane);
            // Built without the ref-shown and grouped callbacks that commit rows get.
            var item = new CommitItem(info, row, GraphMetrics, now);
            _all.Add(item);
            if (item.Matches(_searchText))
            {
                Commits.Add(item);
            }
        }
    }

    /// <summary>
    /// With a color c, rows on lane c are highlighted and all others dimmed; with null, no row is
    /// either.
    /// </summary>
    private void ApplyHighlight(int? color)
    {
        GraphMetrics.HighlightColor = color;
        foreach (var item in _all)
        {
            item.IsOnHighlightedLane = color is { } c && item.Graph.ColorIndex == c;
            item.IsDimmed = color is { } d && item.Graph.ColorIndex != d;
        }
    }

    /// <summary>
    /// Refills Commits from all loaded rows; the graph is hidden while the search text is not
    /// blank, and the selection is kept only if it stays visible.
    /// </summary>
    private void RebuildVisible()
    {
        var selected = SelectedCommit;
        Commits.Clear();
        foreach (var item in _all.Where(c => c.Matches(_searchText)))
        {
            Commits.Add(item);
        }
        GraphMetrics.IsGraphVisible = string.IsNullOrWhiteSpace(_searchText);
        SelectedCommit = selected is not null && Commits.Contains(selected) ? selected : null;
    }

    private void ToggleGroup(string key)
    {
        if (!_collapsed.Remove(key))
        {
            _collapsed.Add(key);
        }
        RebuildPanel();
    }

    /// <summary>
    /// Builds the panel with tags and the current worktree, three remote rows unless ShowAllRemote
    /// is set, then reapplies selection marks, lane colors and chip rows.
    /// </summary>
    private void RebuildPanel()
    {
        var rows = BranchListBuilder.Build(
            _branches.Source,
            new BranchListOptions
            {
                Query = _branchQuery,
                IncludeTags = true,
                IncludeCurrentWorktree = true,
                LocalTitle = Localizer.Current["Branches.Local"],
                WorktreeTitle = Localizer.Current["Branches.Worktrees"],
                RemoteLimit = 3,
                ShowAllRemote = _showAllRemote,
                CollapsedGroups = _collapsed
            },
            _panelActions);
        PanelRows.Clear();
        foreach (var r in rows)
        {
            PanelRows.Add(r);
        }
        MarkSelectedRow();
        MarkLaneColors();
        // Chip rows are the panel's branch rows that are not remote.
        ChipRows = [.. PanelRows.Where(r => r.IsBranch && !r.IsRemoteBranch)];
        OnPropertyChanged(nameof(ChipRows));
        OnPropertyChanged(nameof(IsPanelEmpty));
    }

    /// <summary>
    /// TryAdd keeps the first row per hash; branch rows whose tip is not loaded get a null lane
    /// color.
    /// </summary>
    private void MarkLaneColors()
    {
        var colors = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var item in _all)
        {
            colors.TryAdd(item.Commit.Hash, item.Graph.ColorIndex);
        }
        foreach (var row in PanelRows.Where(r => r.IsBranch))
        {
            row.LaneColor = colors.TryGetValue(row.Branch!.CommitHash, out var color)
                ? color
                : null;
        }
    }

    /// <summary>
    /// A row counts as selected when both its name and its remote flag match the selected branch.
    /// </summary>
    private void MarkSelectedRow()
    {
        var selected = SelectedBranch;
        foreach (var row in PanelRows)
        {
            row.IsSelected = row.IsBranch
                && selected is not null
                && row.Branch!.Name == selected.Name
                && row.Branch.IsRemote == selected.IsRemote;
        }
    }

    /// <summary>
    /// Debug entry written after each applied page with its size and the running total.
    /// </summary>
    [LoggerMessage(
        EventId = 8023,
        EventName = "Gui.HistoryPageLoaded",
        Level = LogLevel.Debug,
        Message = "History page loaded: {PageCount} commits, {TotalCount} in total")]
    private partial void LogPageLoaded(int pageCount, int totalCount);

    /// <summary>
    /// Warning written for a failed page read, and for a failed stash list.
    /// </summary>
    [LoggerMessage(
        EventId = 8024,
        EventName = "Gui.HistoryPageFailed",
        Level = LogLevel.Warning,
        Message = "History page could not be read")]
    private partial void LogPageFailed(Exception exception);

    /// <summary>
    /// Debug entry written when a page read hits a disposed history session.
    /// </summary>
    [LoggerMessage(
        EventId = 8025,
        EventName = "Gui.HistoryPageDropped",
        Level = LogLevel.Debug,
        Message = "A history page of an ended session was dropped")]
    private partial void LogPageDropped();
}
