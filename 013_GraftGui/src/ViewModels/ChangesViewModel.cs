using Graft.Application.Repositories;
using Graft.Core.Diff;
using Graft.Core.Formats;
using Graft.Core.Git;
using Graft.Core.Git.Staging;
using Graft.Core.Git.Status;
using Graft.Core.Model;
using Graft.Gui.Localization;
using Graft.Gui.Mvvm;
using Graft.Gui.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Graft.Gui.ViewModels;

/// <summary>Backs the Changes tab: the working-tree changes and the selected file's diff.</summary>
public sealed partial class ChangesViewModel : ViewModelBase
{
    private readonly IUiDispatcher _ui;
    private readonly ILogger<ChangesViewModel> _logger;
    private RepositorySession? _session;
    private bool _refreshing;
    private bool _refreshPending;
    private Task _refreshTask = Task.CompletedTask;
    private CancellationTokenSource? _diffCancellation;
    private ChangeItem? _selectedEntry;
    private ChangeItem? _pendingDiscard;
    private IReadOnlyList<DiffLineItem> _diffLines = [];
    private Task _indexTail = Task.CompletedTask;
    private string? _assetKind;
    private string? _summary;
    private string? _diffMessage;
    private IReadOnlyList<AssetDiffRowItem> _assetRows = [];
    private AssetDiffCards _cards = AssetDiffCards.Empty;
    private string _searchText = string.Empty;
    private AssetDiff? _assetDiff;
    private bool _isAssetDiff;
    private bool _isConflictView;
    private bool _showService;
    private bool _isLoadingDiff;
    private int _serviceCount;
    private int _stagedCount;
    private ILockLookup? _locks;
    private int _filterIndex;
    private Graft.Core.Git.Staging.GitPatchSource? _patchSource;
    private IReadOnlyList<DiffLineItem> _pickedLines = [];
    private bool _showStagedPart;
    private DiffTerms _terms = DiffTerms.Generic;

    /// <summary>How long a diff may load before the working indicator appears, so a fast load
    /// never shows it.</summary>
    public static TimeSpan LoadingIndicatorDelay { get; } = TimeSpan.FromMilliseconds(300);

    /// <summary>Every change, in path order; the source the two groups project.</summary>
    public RangeObservableCollection<ChangeItem> Entries { get; } = [];

    /// <summary>The staged change, as shown: what commit would take.</summary>
    public RangeObservableCollection<ChangeItem> StagedEntries { get; } = [];

    /// <summary>The unstaged changes, as shown: worktree and untracked.</summary>
    public RangeObservableCollection<ChangeItem> UnstagedEntries { get; } = [];

    /// <summary>The staged change as a directory tree; sits beside the flat list.</summary>
    public ChangeTree StagedTree { get; } = new();

    /// <summary>The unstaged changes as a directory tree; sits beside the flat list.</summary>
    public ChangeTree UnstagedTree { get; } = new();

    /// <param name="conflictLogger">A log sink for the discard flow's failures; the Repo view
    /// passes one so a failed discard logs. A caller without sinks gets a silent one.</param>
    public ChangesViewModel(
        IUiDispatcher ui,
        ILogger<ChangesViewModel> logger,
        ILogger<ConflictViewModel>? conflictLogger = null)
    {
        _ui = ui;
        _logger = logger;
        // The conflict review gets the refresh, so resolving a conflict re-reads the list through
        // the coalesced refresh.
        Conflict = new ConflictViewModel(RefreshAsync, conflictLogger ?? NullLogger<ConflictViewModel>.Instance);
        PreviousFileCommand = new RelayCommand(() => StepFile(-1), () => _selectedEntry is not null);
        NextFileCommand = new RelayCommand(() => StepFile(1), () => _selectedEntry is not null);
        ToggleStageSelectedCommand = new RelayCommand(
            () => _selectedEntry!.IsStaged = !_selectedEntry.IsStaged,
            () => _selectedEntry?.CanToggleStage == true);
        RequestDiscardCommand = new RelayCommand(
            () => PendingDiscard = _selectedEntry,
            () => _selectedEntry is { IsConflict: false } && UnstagedEntries.Contains(_selectedEntry));
        ConfirmDiscardCommand = new AsyncRelayCommand(ConfirmDiscardAsync);
        CancelDiscardCommand = new RelayCommand(() => PendingDiscard = null);
        OpenFileCommand = new RelayCommand(() => ShellOpener.Open(SelectedFullPath!), () => SelectedFullPath is not null);
        RevealFileCommand = new RelayCommand(() => ShellOpener.Reveal(SelectedFullPath!), () => SelectedFullPath is not null);
        // Applying needs a resolved patch source and at least one picked changed line. The pick
        // count is recomputed when either changes.
        ApplyLinesCommand = new AsyncRelayCommand(ApplyLinesAsync, () => _patchSource is not null && PickedChangeCount > 0);
    }

    public RelayCommand PreviousFileCommand { get; }
    public RelayCommand NextFileCommand { get; }
    public string? AssetKind
    {
        get => _assetKind;
        private set
        {
            if (SetProperty(ref _assetKind, value))
                OnPropertyChanged(nameof(HasAssetKind));
        }
    }

    public bool HasAssetKind => _assetKind is not null;

    /// <summary>The header count: the rows the content cards show.</summary>
    public string ChangeCountText => Localizer.Current.Plural(
        "Count.Changes", _cards.Content.Sum(c => c.Rows.Count));

    /// <summary>What the diff is measured against: "HEAD to staged" for a staged patch or a
    /// staged row, "staged to working tree" for an unstaged patch of a row with both parts,
    /// and "HEAD to working tree" otherwise.</summary>
    public string CompareText => Localizer.Current[
        _patchSource is { } source
            ? source.IsStaged
                ? "Diff.HeadToStaged"
                : HasBothParts
                    ? "Diff.StagedToWorkTree"
                    : "Diff.HeadToWorkTree"
            : _selectedEntry?.IsStaged == true
                ? "Diff.HeadToStaged"
                : "Diff.HeadToWorkTree"];

    /// <summary>Whether the selected row is a changed file with separate staged and work-tree
    /// parts; the Part toggle shows when true.</summary>
    public bool HasBothParts
        => _selectedEntry is { Entry.Kind: StatusEntryKind.Ordinary } entry && HasBothPartsOf(entry);

    /// <summary>The Part toggle's selection: 0 is the work tree, 1 the staged part. A negative
    /// index is ignored; a change reloads the diff.</summary>
    public int PartIndex
    {
        get => _showStagedPart ? 1 : 0;
        set
        {
            bool staged = value == 1;
            // A list losing its selection sends -1, which must not flip the part. Setting the
            // current part again does not reload.
            if (value < 0 || staged == _showStagedPart)
                return;
            _showStagedPart = staged;
            OnPropertyChanged(nameof(PartIndex));
            // The reload is not awaited. The cancellation token lets the next change supersede it.
            LoadDiffAsync();
        }
    }

    /// <summary>Whether the current diff allows line picking: a changed file whose patch
    /// source resolved into hunks.</summary>
    public bool CanPickLines => _patchSource is not null;

    /// <summary>How many of the diff's changed lines the pick blocks cover; the stage
    /// button's count.</summary>
    public int PickedChangeCount => _patchSource is not null
        ? DiffLineSelection.CountChanges(_pickedLines, _diffLines)
        : 0;

    /// <summary>Whether any picked lines would change the index.</summary>
    public bool HasPickedLines => PickedChangeCount > 0;

    /// <summary>The bottom bar's stage text, counted live, in the file's own direction.</summary>
    public string ApplyLinesText => Localizer.Current.Format(
        _patchSource is { IsStaged: true } ? "Changes.UnstageLines" : "Changes.StageLines",
        PickedChangeCount);

    /// <summary>Applies the picked lines: stages them, or unstages them from a staged view;
    /// the result reloads whichever diff was showing.</summary>
    public AsyncRelayCommand ApplyLinesCommand { get; }

    /// <summary>Takes the diff pane's picked rows, replacing any earlier pick.</summary>
    public void PickLines(IEnumerable<DiffLineItem> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // The rows are copied, so later changes to the caller's collection do not alter the pick.
        _pickedLines = [.. rows];
        RaisePicked();
    }

    private void RaisePicked()
    {
        OnPropertyChanged(nameof(PickedChangeCount));
        OnPropertyChanged(nameof(HasPickedLines));
        OnPropertyChanged(nameof(ApplyLinesText));
        ApplyLinesCommand.RaiseCanExecuteChanged();
    }

    /// <summary>Stages or unstages the picked lines, whichever way the current diff points;
    /// then re-reads the status and the diff.</summary>
    private async Task ApplyLinesAsync()
    {
        if (_session is not { } session || _patchSource is not { } source)
            return;
        // Picks that build no selection, such as context rows only, change nothing and are
        // skipped.
        var selections = DiffLineSelection.Build(_pickedLines);
        if (selections.Count == 0)
            return;
        GitOperationResult result = source.IsStaged
            ? await session.UnstageSelectionAsync(source, selections)
            : await session.StageSelectionAsync(source, selections);
        // Picks are cleared before the refresh, since the reloaded hunks no longer match the old
        // rows.
        _pickedLines = [];
        RaisePicked();
        // After a session switch the old result is not shown or reported.
        if (!ReferenceEquals(session, _session))
            return;
        await RefreshAsync();
        await LoadDiffAsync();
        if (!result.Succeeded)
        {
            // A selection apply reports no git exit code, so -1 is logged.
            LogIndexChangeFailed(-1);
            Summary = Localizer.Current["Changes.LinesFailed"];
        }
    }

    private void StepFile(int step)
    {
        // Walk the files as the trees show them: staged first, then unstaged.
        var order = StagedTree.Rows.Concat(UnstagedTree.Rows)
            .Where(r => r.Item is not null).Select(r => r.Item!).ToList();
        // Stepping stops at either end of the order without wrapping. A selection hidden by the
        // filter is absent from the order and does not move.
        int index = _selectedEntry is null ? -1 : order.IndexOf(_selectedEntry);
        if (index >= 0 && index + step >= 0 && index + step < order.Count)
            SelectedEntry = order[index + step];
    }

    /// <summary>Flips the selected file between staged and unstaged.</summary>
    public RelayCommand ToggleStageSelectedCommand { get; }

    /// <summary>Asks for the selected row's changes to be discarded; the view raises the
    /// confirmation, which names the file, before anything is run.</summary>
    public RelayCommand RequestDiscardCommand { get; }

    /// <summary>Discards the changes the user has just confirmed.</summary>
    public AsyncRelayCommand ConfirmDiscardCommand { get; }

    /// <summary>Backs the confirmation out.</summary>
    public RelayCommand CancelDiscardCommand { get; }

    /// <summary>Opens the selected file in its associated application.</summary>
    public RelayCommand OpenFileCommand { get; }

    /// <summary>Reveals the selected file in the file manager.</summary>
    public RelayCommand RevealFileCommand { get; }

    /// <summary>The selected file's absolute path; the context menu's argument.</summary>
    public string? SelectedFullPath => _session is not null && _selectedEntry is not null
        ? Path.GetFullPath(Path.Combine(_session.Location.WorkTreeRoot, _selectedEntry.Path))
        : null;

    /// <summary>The change awaiting confirmation, until it is confirmed or cancelled.</summary>
    public ChangeItem? PendingDiscard
    {
        get => _pendingDiscard;
        private set
        {
            if (SetProperty(ref _pendingDiscard, value))
            {
                OnPropertyChanged(nameof(IsDiscardConfirmOpen));
                OnPropertyChanged(nameof(DiscardPrompt));
            }
        }
    }

    /// <summary>Whether the discard confirmation is open.</summary>
    public bool IsDiscardConfirmOpen => _pendingDiscard is not null;

    /// <summary>The confirmation's question, naming what will be lost.</summary>
    public string DiscardPrompt => _pendingDiscard is null
        ? string.Empty
        : Localizer.Current.Format(
            _pendingDiscard.Entry.Kind == StatusEntryKind.Untracked ? "Changes.DeletePrompt" : "Changes.DiscardPrompt",
            _pendingDiscard.Path);

    private async Task ConfirmDiscardAsync()
    {
        if (_pendingDiscard is not { } item)
            return;
        // The prompt closes before the write runs, so a second confirm finds nothing pending and
        // does nothing.
        PendingDiscard = null;
        string[] paths = [item.Path];
        // An untracked file is removed from disk; everything else is restored from the index.
        bool untracked = item.Entry.Kind == StatusEntryKind.Untracked;
        // Untracked paths go in the second list and are deleted; all other paths are restored. A
        // path never appears in both lists.
        await ChangeIndexAsync((session, ct) => session.DiscardAsync(
            untracked ? [] : paths, untracked ? paths : [], true, ct));
    }

    /// <summary>The conflict review surface, shown in place of the diff for a conflicted row.</summary>
    public ConflictViewModel Conflict { get; }

    /// <summary>Whether the diff pane shows the conflict review rather than a text diff.</summary>
    public bool IsConflictView
    {
        get => _isConflictView;
        private set
        {
            if (SetProperty(ref _isConflictView, value))
                OnPropertyChanged(nameof(IsTextDiff));
        }
    }

    /// <summary>The file whose diff the pane shows; the one source of truth the lists and
    /// trees follow. A change reloads the diff.</summary>
    public ChangeItem? SelectedEntry
    {
        get => _selectedEntry;
        set
        {
            if (SetProperty(ref _selectedEntry, value))
            {
                // A new selection starts on the part matching the row's own list. A staged row
                // opens on the staged part, and an unstaged row opens on the work tree.
                _showStagedPart = value?.IsStaged ?? false;
                OnPropertyChanged(nameof(PartIndex));
                OnPropertyChanged(nameof(HasBothParts));
                OnPropertyChanged(nameof(SelectedStaged));
                OnPropertyChanged(nameof(SelectedUnstaged));
                RaiseRowSelection();
                OnPropertyChanged(nameof(HasSelection));
                OnPropertyChanged(nameof(SelectedFullPath));
                OnPropertyChanged(nameof(CompareText));
                RaiseFileCommands();
                LoadDiffAsync();
            }
        }
    }

    /// <summary>Whether a file is selected; the bars keep their reserved areas mounted and
    /// fade the content, so selection cannot shift the layout.</summary>
    public bool HasSelection => _selectedEntry is not null;

    /// <summary>The selection as the staged list shows it: null while the selected file is not
    /// staged. Setting a file selects it; a null from the list is ignored, so a list dropping
    /// its selection never clears the shared one.</summary>
    public ChangeItem? SelectedStaged
    {
        get => _selectedEntry is not null && StagedEntries.Contains(_selectedEntry) ? _selectedEntry : null;
        set
        {
            if (value is not null)
                SelectedEntry = value;
        }
    }

    public ChangeItem? SelectedUnstaged
    {
        get => _selectedEntry is not null && UnstagedEntries.Contains(_selectedEntry) ? _selectedEntry : null;
        set
        {
            if (value is not null)
                SelectedEntry = value;
        }
    }

    /// <summary>The row holding the selection in the staged tree; null when the selection is
    /// not in it. Setting a file row selects its file.</summary>
    public ChangeTreeRow? SelectedStagedRow
    {
        get => StagedTree.RowOf(_selectedEntry);
        set => PickRow(value);
    }

    public ChangeTreeRow? SelectedUnstagedRow
    {
        get => UnstagedTree.RowOf(_selectedEntry);
        set => PickRow(value);
    }

    /// <summary>The filter, an index into its combo's entries: all, assets, other files.</summary>
    public int FilterIndex
    {
        get => _filterIndex;
        set
        {
            if (SetProperty(ref _filterIndex, value))
                UpdateGroups();
        }
    }

    public string SearchText
    {
        get => _searchText;
        set
        {
            if (SetProperty(ref _searchText, value ?? string.Empty))
                UpdateGroups();
        }
    }

    /// <summary>The footer's tally: "N files, M staged", in the singular when one file.</summary>
    public string FileSummary => Entries.Count == 0
        ? Localizer.Current["Changes.None"]
        : Localizer.Current.Format(
            "Changes.FileSummary", Localizer.Current.Plural("Count.Files", Entries.Count), StagedCount);

    /// <summary>Whether the staged section has any rows to show.</summary>
    public bool HasStaged => StagedEntries.Count > 0;
    public bool HasUnstaged => UnstagedEntries.Count > 0;
    public AssetDiffCards Cards
    {
        get => _cards;
        private set
        {
            if (SetProperty(ref _cards, value))
            {
                OnPropertyChanged(nameof(HasLayoutCards));
                OnPropertyChanged(nameof(HasServiceCards));
            }
        }
    }
    public bool HasLayoutCards => _cards.Layout.Count > 0;
    public bool HasServiceCards => _cards.Service.Count > 0;

    private void UpdateGroups()
    {
        // Filtering works from the full list, so hidden rows come back when the filter clears.
        var visible = Entries.Where(IsVisible).ToList();
        // Each section keeps the shared path order, so a file keeps its place across them.
        ListSync.Apply(StagedEntries, visible.Where(e => e.IsStaged).ToList());
        ListSync.Apply(UnstagedEntries, visible.Where(e => !e.IsStaged).ToList());
        // The trees rebuild after the flat lists, so a selection restore sees both current.
        StagedTree.Update(StagedEntries);
        // The trees are built from the filtered flat lists and keep the same path order.
        UnstagedTree.Update(UnstagedEntries);
        // Refilling a list raises no selection change, so the selection's surfaces are
        // restored explicitly.
        OnPropertyChanged(nameof(SelectedStaged));
        OnPropertyChanged(nameof(SelectedUnstaged));
        RaiseRowSelection();
        RaiseFileCommands();
        OnPropertyChanged(nameof(HasStaged));
        OnPropertyChanged(nameof(HasUnstaged));
        OnPropertyChanged(nameof(FileSummary));
    }

    /// <summary>A tree row picked in either tree selects its file; both trees' row selections
    /// are then re-raised through the dispatcher queue, after the view has finished its own
    /// selection handling.</summary>
    private void PickRow(ChangeTreeRow? row)
    {
        if (row?.Item is { } item)
            SelectedEntry = item;
        // The view applies its own tree selection after this setter. Posting the re-raise puts
        // both trees back in step with the shared selection afterwards.
        _ui.Post(RaiseRowSelection);
    }

    private void RaiseFileCommands()
    {
        ToggleStageSelectedCommand.RaiseCanExecuteChanged();
        PreviousFileCommand.RaiseCanExecuteChanged();
        NextFileCommand.RaiseCanExecuteChanged();
        RequestDiscardCommand.RaiseCanExecuteChanged();
        OpenFileCommand.RaiseCanExecuteChanged();
        RevealFileCommand.RaiseCanExecuteChanged();
    }

    private void RaiseRowSelection()
    {
        OnPropertyChanged(nameof(SelectedStagedRow));
        OnPropertyChanged(nameof(SelectedUnstagedRow));
    }

    private bool IsVisible(ChangeItem item)
    {
        // Index 0 shows everything. Index 1 keeps assets, and any other index keeps non-assets,
        // because the comparison is false for both.
        bool kindMatch = _filterIndex == 0 || (_filterIndex == 1) == item.IsAsset;
        // An empty search matches every path. Otherwise matching is a case-insensitive substring
        // test on the path.
        bool textMatch = _searchText.Length == 0 || item.Path.Contains(_searchText, StringComparison.OrdinalIgnoreCase);
        return kindMatch && textMatch;
    }

    /// <summary>How many changed files are staged, for the footer tally.</summary>
    public int StagedCount
    {
        get => _stagedCount;
        private set => SetProperty(ref _stagedCount, value);
    }

    /// <summary>The branch and the change count; null until the first refresh returns.</summary>
    public string? Summary
    {
        get => _summary;
        private set => SetProperty(ref _summary, value);
    }

    /// <summary>The message the diff pane shows for the selected file; null when none.</summary>
    public string? DiffMessage
    {
        get => _diffMessage;
        private set
        {
            if (SetProperty(ref _diffMessage, value))
                OnPropertyChanged(nameof(HasDiffMessage));
        }
    }

    public bool HasDiffMessage => _diffMessage is not null;

    /// <summary>The selected file's diff, as per-line items; empty when no text diff applies.</summary>
    public IReadOnlyList<DiffLineItem> DiffLines
    {
        get => _diffLines;
        private set => SetProperty(ref _diffLines, value);
    }

    /// <summary>Whether a diff load has run past the indicator delay and not yet finished.</summary>
    public bool IsLoadingDiff
    {
        get => _isLoadingDiff;
        private set => SetProperty(ref _isLoadingDiff, value);
    }

    /// <summary>Whether the diff pane shows the asset's change lines instead of a text diff.</summary>
    public bool IsAssetDiff
    {
        get => _isAssetDiff;
        private set
        {
            if (SetProperty(ref _isAssetDiff, value))
                OnPropertyChanged(nameof(IsTextDiff));
        }
    }

    /// <summary>Whether the diff pane shows the plain text diff: neither an asset diff nor
    /// the conflict review.</summary>
    public bool IsTextDiff => !_isAssetDiff && !_isConflictView;

    /// <summary>The asset diff as named rows; empty when no asset diff applies.</summary>
    public IReadOnlyList<AssetDiffRowItem> AssetRows
    {
        get => _assetRows;
        private set => SetProperty(ref _assetRows, value);
    }

    /// <summary>How many rows the diff holds for service reasons: exports without analysed
    /// changes or with service changes, plus recreated exports.</summary>
    public int ServiceCount
    {
        get => _serviceCount;
        private set
        {
            if (SetProperty(ref _serviceCount, value))
                OnPropertyChanged(nameof(HasService));
        }
    }

    /// <summary>Whether the diff holds any service rows; the toggle is hidden otherwise.</summary>
    public bool HasService => _serviceCount > 0;

    /// <summary>Whether service rows join the diff. Toggling rebuilds the currently loaded diff.</summary>
    public bool ShowService
    {
        get => _showService;
        set
        {
            if (SetProperty(ref _showService, value))
                ApplyAssetDiff(_assetDiff);
        }
    }

    /// <summary>Rebuilds the asset diff's rows from the retained diff under the current
    /// service setting; shared between a fresh diff and the toggle moving.</summary>
    private void ApplyAssetDiff(AssetDiff? diff)
    {
        _assetDiff = diff;
        // A service row is an export with no analysed changes or with a service change, plus each
        // recreated export. Three such exports and one recreated export give 4.
        ServiceCount = diff is null ? 0
            : diff.Exports.Count(e => !e.HasAnalyzedChanges || e.Has(ChangeCategory.EditorState))
              + diff.RecreatedExports.Count;
        IReadOnlyList<AssetDiffRowItem> rows = diff is null
            ? []
            : AssetDiffRowItem.Build(diff, _showService, _terms);
        // Rows and cards are reassigned only when they differ, so toggling service rows does not
        // rebind unchanged content.
        if (!rows.SequenceEqual(_assetRows))
            AssetRows = rows;
        var cards = diff is null ? AssetDiffCards.Empty : AssetDiffCards.Build(diff, _terms);
        if (!cards.Equals(_cards))
        {
            Cards = cards;
            OnPropertyChanged(nameof(ChangeCountText));
        }
        // The first Blueprint class among the exports names the asset kind.
        AssetKind = diff?.Exports.Select(AssetDiffRowItem.ClassOf)
            .FirstOrDefault(c => c is not null && c.EndsWith("Blueprint", StringComparison.Ordinal));
    }

    /// <summary>The lock lookup the rows' lock states come from; supplied by the repo view.</summary>
    public ILockLookup? LockLookup
    {
        get => _locks;
        set
        {
            // The old lookup is unsubscribed first, so replacing it leaves no handler that would
            // apply stale locks.
            if (_locks is not null)
                _locks.Changed -= OnLocksChanged;
            _locks = value;
            if (value is not null)
                value.Changed += OnLocksChanged;
            // Locks are applied at once, so rows reflect the new lookup, or clear when it is null,
            // without waiting for a Changed event.
            ApplyLocks();
        }
    }

    public void Attach(RepositorySession session)
    {
        // The previous session's handler is removed, so its changes stop driving this view.
        if (_session is not null)
            _session.Changed -= OnRepositoryChanged;
        _session = session;
        // Nothing of the previous view stays on show.
        Entries.Clear();
        SelectedEntry = null;
        DiffMessage = null;
        DiffLines = [];
        Summary = null;
        StagedCount = 0;
        UpdateGroups();
        // A null session leaves the view empty, with no subscription and no read.
        if (session is not null)
        {
            session.Changed += OnRepositoryChanged;
            RefreshAsync();
        }
    }

    /// <summary>
    /// Re-reads the working-tree status and repopulates the list; returns the task driving the
    /// refresh so the view can wait for everything watcher-driven to settle. Refreshes arriving
    /// while one runs do not pile up: the running read picks up whatever is pending when it
    /// finishes, and the call gets the running refresh's task.
    /// </summary>
    public Task RefreshAsync()
    {
        // While a read runs, a new request only sets the pending flag and shares the running task.
        // Ten watcher events in a burst cost at most one extra read.
        if (_refreshing)
        {
            _refreshPending = true;
            return _refreshTask;
        }
        _refreshTask = RunRefreshAsync();
        return _refreshTask;
    }

    private async Task RunRefreshAsync()
    {
        _refreshing = true;
        try
        {
            do
            {
                // The flag is cleared before the read starts, so a request arriving during the
                // await triggers one more pass.
                _refreshPending = false;
                if (_session is not { } session)
                    return;
                StatusSnapshot snapshot;
                try
                {
                    snapshot = await session.ReadStatusAsync();
                }
                catch (GitCommandFailedException exception)
                {
                    LogRefreshFailed(exception);
                    Summary = Localizer.Current["Changes.StatusFailed"];
                    // On failure the loop stops even if a refresh is pending; the next request
                    // starts a fresh run.
                    return;
                }
                // A read finishing after Attach switched sessions is dropped, so another
                // repository's status never lands in this list.
                if (ReferenceEquals(session, _session))
                {
                    Apply(snapshot);
                    session.PrefetchAssets(snapshot.Entries);
                }
            }
            while (_refreshPending);
        }
        finally
        {
            // This always resets in finally, so a throw or early return cannot leave refreshes
            // stuck as pending.
            _refreshing = false;
        }
    }

    private void Apply(StatusSnapshot snapshot)
    {
        // Case-insensitive path order, which the sections and trees share.
        var entries = snapshot.Entries.Where(e => e.Kind != StatusEntryKind.Ignored)
            .OrderBy(e => e.Path, StringComparer.OrdinalIgnoreCase).ToList();
        // Lookup uses exact paths, while sorting ignores case. Two paths differing only in case
        // keep separate items.
        var existing = new Dictionary<string, ChangeItem>(Entries.Count, StringComparer.Ordinal);
        foreach (ChangeItem item in Entries)
            existing[item.Path] = item;
        var group = new List<ChangeItem>(entries.Count);
        foreach (StatusEntry entry in entries)
        {
            // Existing items are updated in place, so rows keep their identity and the selection
            // survives a refresh.
            if (!existing.TryGetValue(entry.Path, out ChangeItem? item))
                item = new ChangeItem(
                    entry, OnStageToggled, _session?.IsStructured(entry.Path));
            else
                item.Update(entry);
            group.Add(item);
        }
        // A refresh that dropped the selected file deselects it, so no stale selection
        // outlives its row.
        ChangeItem? selected = _selectedEntry;
        // A dropped selection is cleared before the list sync, so no binding sees a selection
        // whose row is gone.
        if (selected is not null && !group.Contains(selected))
            SelectedEntry = null;
        ListSync.Apply(Entries, group);
        FinishApply(snapshot);
    }

    private void FinishApply(StatusSnapshot snapshot)
    {
        ApplyLocks();
        string branch = snapshot.IsDetached
            ? Localizer.Current["Branches.Detached"]
            : Localizer.Current.Format("Changes.OnBranch", snapshot.Branch ?? "?");
        Summary = Entries.Count == 0
            ? Localizer.Current.Format("Changes.SummaryNone", branch)
            : Localizer.Current.Format("Changes.SummaryCount", branch, Entries.Count);
        StagedCount = Entries.Count(e => e.IsStaged);
        UpdateGroups();
        LogRefreshed(Entries.Count);
        // The selected file's diff reloads after each refresh, because its content or staged state
        // may have changed.
        if (_selectedEntry is not null)
            LoadDiffAsync();
    }

    /// <summary>Stages every changed file, serialised through the same write tail the
    /// per-row toggle uses.</summary>
    public Task StageAllAsync() => ChangeIndexAsync((session, ct) => session.StageAllAsync(ct));

    /// <summary>Unstages every staged file, serialised through the write tail.</summary>
    public Task UnstageAllAsync() => ChangeIndexAsync((session, ct) => session.UnstageAllAsync(ct));

    /// <summary>The per-row toggle: stages or unstages the entry's file, whichever direction the
    /// bool sent. Both directions ride the same serialised write tail, one index write at a time.</summary>
    private void OnStageToggled(ChangeItem item, bool stage)
    {
        StatusEntry entry = item.Entry;
        // Unstaging a rename takes the original path too, so the source returns to the index.
        string[] paths = !stage && entry.OriginalPath is not null
            ? [entry.Path, entry.OriginalPath]
            : [entry.Path];
        ChangeIndexAsync((session, ct) => stage
            ? session.StageAsync(paths, ct)
            : session.UnstageAsync(paths, ct));
    }

    /// <summary>The index writers' one entry point: no operation writes while another is in
    /// flight, and the list re-reads once its own write lands.</summary>
    private async Task ChangeIndexAsync(
        Func<RepositorySession, CancellationToken, Task<GitWriteResult>> change)
    {
        if (_session is not { } session)
            return;
        bool failed = false;
        // Each write chains onto the previous tail, so index writes run one at a time in call
        // order. The tail is replaced before awaiting, so a caller arriving meanwhile queues
        // behind this write.
        Task before = _indexTail;
        _indexTail = ChainAsync();
        await _indexTail;
        // The session may have been swapped while the write ran. The old session's result must not
        // refresh or relabel the new view.
        if (!ReferenceEquals(session, _session))
            return;
        await RefreshAsync();
        // The failure text is set after the refresh, because the refresh rewrites Summary and
        // would otherwise hide it.
        if (failed)
            Summary = Localizer.Current["Changes.IndexFailed"];

        async Task ChainAsync()
        {
            // The continuation swallows the earlier write's outcome, so a failed or faulted write
            // never blocks the ones queued after it. It runs on the default scheduler, not the UI
            // context.
            await before.ContinueWith(_ => { }, TaskScheduler.Default);
            // The write runs with no cancellation token, so a queued write is never dropped
            // part-way.
            GitWriteResult result = await change(session, CancellationToken.None);
            if (!result.Succeeded)
            {
                failed = true;
                LogIndexChangeFailed(result.ExitCode);
            }
        }
    }

    private void ApplyLocks()
    {
        foreach (ChangeItem entry in Entries)
            entry.SetLock(_locks?.Find(entry.Path));
    }

    /// <summary>
    /// Lock changes are posted to the UI dispatcher before rows update.
    /// </summary>
    private void OnLocksChanged(object? sender, EventArgs e) => _ui.Post(ApplyLocks);

    private static bool HasBothPartsOf(ChangeItem entry)
        => entry.Entry.Index != StatusChange.Unmodified && entry.Entry.Worktree != StatusChange.Unmodified;

    private void SetPatchSource(Graft.Core.Git.Staging.GitPatchSource? source)
    {
        _patchSource = source;
        // A new patch source invalidates every pick, since picks map onto the previous hunks.
        _pickedLines = [];
        OnPropertyChanged(nameof(CanPickLines));
        OnPropertyChanged(nameof(CompareText));
        OnPropertyChanged(nameof(HasBothParts));
        RaisePicked();
    }

    private async Task LoadDiffAsync()
    {
        // The new token source is installed before the old one is cancelled. A load checking
        // ownership in the meantime already sees itself superseded.
        CancellationTokenSource? previous = _diffCancellation;
        var current = new CancellationTokenSource();
        _diffCancellation = current;
        if (previous is not null)
            await previous.CancelAsync();

        // The selection is read after the cancel, so this load reflects the latest selection.
        ChangeItem? entry = _selectedEntry;
        if (entry is null || _session is not { } session)
        {
            SetPatchSource(null);
            DiffMessage = null;
            DiffLines = [];
            IsAssetDiff = false;
            IsLoadingDiff = false;
            IsConflictView = false;
            Conflict.Clear();
            ApplyAssetDiff(null);
            return;
        }

        if (entry.Entry.Kind == StatusEntryKind.Unmerged)
        {
            SetPatchSource(null);
            await ShowConflictAsync(session, entry, current);
            return;
        }
        IsConflictView = false;
        Conflict.Clear();

        Task<FileDiffView> reading = session.ReadFileDiffAsync(entry.Entry, current.Token);
        ShowLoadingIfSlowAsync(reading, current);
        try
        {
            FileDiffView view = await reading;
            // Cancellation is checked after every await, because a superseded read may still
            // finish without throwing.
            if (current.IsCancellationRequested)
                return; // the user already moved off this file
            IsLoadingDiff = false;
            DiffMessage = view.Message;
            IReadOnlyList<DiffLineItem> lines = view.Hunks.Count == 0 ? [] : DiffLineItem.From(view.Hunks);
            // A changed text file whose patch source resolved into hunks allows line picking;
            // its lines then come from the patch source, so picks map onto its hunks.
            Graft.Core.Git.Staging.GitPatchSource? source = null;
            if (view.Kind == FileDiffViewKind.Text && entry.Entry.Kind == StatusEntryKind.Ordinary)
            {
                // A file with both parts follows the Part toggle. Otherwise the diff follows the
                // row's own staged state.
                bool staged = HasBothPartsOf(entry) ? _showStagedPart : entry.IsStaged;
                Graft.Core.Git.Staging.GitPatchSourceResult patchResult =
                    await session.ReadPatchSourceAsync(entry.Path, staged, current.Token);
                if (current.IsCancellationRequested)
                    return;
                // Line picking needs at least one hunk. An empty or failed patch source keeps the
                // plain diff lines and disables picking.
                if (patchResult.Source is { Hunks: { Count: > 0 } } built)
                {
                    source = built;
                    lines = DiffLineItem.From(built.Hunks);
                }
            }
            SetPatchSource(source);
            // An unchanged diff is not reassigned, so a refresh leaves the pane's scroll and
            // selection alone.
            if (!lines.SequenceEqual(_diffLines))
                DiffLines = lines;
            IsAssetDiff = view.Kind == FileDiffViewKind.Asset;
            _terms = view.Asset?.Terms ?? DiffTerms.Generic;
            ApplyAssetDiff(view.Asset?.Diff);
            // When the asset cards have chips, they carry the content and the message is dropped.
            if (IsAssetDiff && Cards.Chips.Count > 0)
                DiffMessage = null;
            LogDiffShown(entry.Path, view.Kind);
        }
        catch (OperationCanceledException)
        {
            // Superseded; the view the user moved to will load in place of this one.
        }
    }

    /// <summary>Shows the three-pane review surface for a conflicted row; its load shares the
    /// busy indicator and the cancellation of the diff load.</summary>
    private async Task ShowConflictAsync(RepositorySession session, ChangeItem entry, CancellationTokenSource current)
    {
        DiffMessage = null;
        DiffLines = [];
        IsAssetDiff = false;
        ApplyAssetDiff(null);
        IsConflictView = true;
        Task loading = Conflict.LoadAsync(session, entry.Path, current.Token);
        ShowLoadingIfSlowAsync(loading, current);
        try
        {
            await loading;
        }
        catch (OperationCanceledException)
        {
            // Superseded; the selection that replaced it owns the pane now.
        }
        finally
        {
            // Only the load that still owns the token clears the indicator, so a superseded
            // conflict load cannot hide a newer load's indicator.
            if (ReferenceEquals(current, _diffCancellation))
                IsLoadingDiff = false;
        }
        LogDiffShown(entry.Path, FileDiffViewKind.Conflict);
    }

    /// <summary>The indicator appears only on a load slower than the threshold, so a fast
    /// diff never flashes it; whichever load still owns the selection after the delay shows it,
    /// and one superseded in the meantime never does.</summary>
    private async Task ShowLoadingIfSlowAsync(Task reading, CancellationTokenSource owner)
    {
        // The indicator is shown only when the delay wins the race and this load still owns the
        // token. A load finishing within 300 ms never shows it.
        if (ReferenceEquals(await Task.WhenAny(reading, Task.Delay(LoadingIndicatorDelay)), reading) == false
            && ReferenceEquals(owner, _diffCancellation))
        {
            IsLoadingDiff = true;
        }
    }

    private void OnRepositoryChanged(object? sender, RepositoryChangedEventArgs e)
    {
        // Only dirty-tree and ref-list changes trigger a refresh, and the refresh is posted to the
        // UI dispatcher because it touches bound collections.
        if (e.Affects(RepositoryChangeKinds.WorkTree | RepositoryChangeKinds.Index | RepositoryChangeKinds.Refs))
            _ui.Post(() => RefreshAsync());
    }

    [LoggerMessage(EventId = 8020, EventName = "Gui.ChangesRefreshed",
        Level = LogLevel.Debug, Message = "Changes list refreshed: {Count} entries")]
    private partial void LogRefreshed(int count);

    [LoggerMessage(EventId = 8021, EventName = "Gui.ChangesRefreshFailed",
        Level = LogLevel.Warning, Message = "Changes list refresh failed")]
    private partial void LogRefreshFailed(Exception exception);

    [LoggerMessage(EventId = 8200, EventName = "Gui.IndexChangeFailed",
        Level = LogLevel.Warning,
        Message = "Staging or unstaging failed (git exit code {ExitCode})")]
    private partial void LogIndexChangeFailed(int exitCode);

    [LoggerMessage(EventId = 8022, EventName = "Gui.DiffOpened",
        Level = LogLevel.Debug, Message = "Diff of {Path} shown as {Kind}")]
    private partial void LogDiffShown(string path, FileDiffViewKind kind);
}
