/*
 * Keeps two views of a repository's LFS locks in step with a lock service: a flat table of current
 * locks, and a tree of tracked project files marked with each file's lock owner. Attach swaps in
 * the session's lock service, clears all state, subscribes to the service's Changed event and
 * starts a refresh. Each Changed event is posted to the UI dispatcher, where both the table and
 * the tree are rebuilt. Lock, unlock and force unlock take their targets from the selection or
 * fall back to a typed path, then run through RunAllAsync, which turns the outcome into one
 * localized message. Force unlock takes two calls: RequestForceUnlock opens a confirm overlay, and
 * ConfirmForceUnlockAsync closes it and unlocks.
 */
using System.Collections.ObjectModel;
using Graft.Application.Repositories;
using Graft.Core.Formats;
using Graft.Core.Git;
using Graft.Gui.Localization;
using Graft.Gui.Mvvm;
using Graft.Gui.Services;
using Microsoft.Extensions.Logging;

namespace Graft.Gui.ViewModels;

/// <summary>
/// Backs the locks tab: the repository's LFS file locks, locking a file and releasing your own locks.
/// Read-only against project data; everything it changes is the user's explicit lock operation.
/// </summary>
public sealed partial class LocksViewModel : ViewModelBase
{
    private readonly FormatRegistry? _formats;
    private readonly IUiDispatcher _ui;
    private readonly Func<string?> _selectedChangePath;
    private readonly ILogger<LocksViewModel> _logger;
    /// <summary>
    /// Folder paths currently expanded in the project tree, compared ordinally. Toggle flips
    /// entries here, and Attach clears them.
    /// </summary>
    private readonly HashSet<string> _expanded = new(StringComparer.Ordinal);
    private RepositorySession? _session;
    private LockService? _locks;
    /// <summary>
    /// Tracked file paths from the last successful load. They are the tree's source and are
    /// narrowed to known asset formats when AssetsOnly applies.
    /// </summary>
    private IReadOnlyList<string> _files = [];
    private LockRowItem? _selectedRow;
    /// <summary>
    /// The multi-selection in the lock table. _selectedRow is kept as its last element.
    /// </summary>
    private IReadOnlyList<LockRowItem> _selectedRows = [];
    private IReadOnlyList<ProjectTreeRow> _selectedFiles = [];
    private string? _message;
    private bool _mineOnly;
    private string _pathInput = string.Empty;
    private string _projectFilter = string.Empty;
    /// <summary>
    /// Defaults to on, but it only takes effect while HasAssetFilter is true.
    /// </summary>
    private bool _assetsOnly = true;
    private bool _isBusy;
    private bool _isForceConfirmOpen;

    public LocksViewModel(
        IUiDispatcher ui,
        Func<string?> selectedChangePath,
        ILogger<LocksViewModel> logger,
        FormatRegistry? formats = null)
    {
        ArgumentNullException.ThrowIfNull(ui);
        ArgumentNullException.ThrowIfNull(selectedChangePath);
        ArgumentNullException.ThrowIfNull(logger);
        _ui = ui;
        _selectedChangePath = selectedChangePath;
        _logger = logger;
        _formats = formats;
        if (formats is not null)
        {
            // A format change can alter both HasAssetFilter and which files pass the asset filter,
            // so both are refreshed on the UI dispatcher.
            formats.Changed += (_, _) => ui.Post(() =>
            {
                OnPropertyChanged(nameof(HasAssetFilter));
                RebuildTree();
            });
        }

        // These CanExecute checks read _locks, so Attach raises CanExecuteChanged on each of these
        // commands after it swaps the service.
        RefreshCommand = new AsyncRelayCommand(RefreshAsync, () => _locks is not null);
        LockCommand = new AsyncRelayCommand(LockAsync, () => _locks is not null);
        UnlockCommand = new AsyncRelayCommand(() => UnlockAsync(force: false), () => _locks is not null);
        RequestForceUnlockCommand = new RelayCommand(RequestForceUnlock, () => _locks is not null);
        ConfirmForceUnlockCommand = new AsyncRelayCommand(ConfirmForceUnlockAsync);
        CancelForceUnlockCommand = new RelayCommand(() => IsForceConfirmOpen = false);
        // StatusText is derived from Rows.Count, so every change to the collection must raise it.
        Rows.CollectionChanged += (_, _) => OnPropertyChanged(nameof(StatusText));
    }

    public ObservableCollection<LockRowItem> Rows { get; } = [];
    public ObservableCollection<ProjectTreeRow> ProjectRows { get; } = [];

    public string StatusText => Rows.Count == 0 ? string.Empty : "LFS: " + Localizer.Current.Plural("Count.Locks", Rows.Count);

    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand LockCommand { get; }
    public AsyncRelayCommand UnlockCommand { get; }
    public RelayCommand RequestForceUnlockCommand { get; }
    public AsyncRelayCommand ConfirmForceUnlockCommand { get; }
    public RelayCommand CancelForceUnlockCommand { get; }

    public LockRowItem? SelectedRow
    {
        get => _selectedRow;
        set
        {
            // The single selection replaces the multi-selection only when the new row isn't
            // already in it. This lets a binding echo back the last row of a multi-select without
            // collapsing the selection. Setting null clears it.
            if (SetProperty(ref _selectedRow, value) && !_selectedRows.Contains(value))
                _selectedRows = value is null ? [] : [value];
        }
    }

    public string PathInput
    {
        get => _pathInput;
        set => SetProperty(ref _pathInput, value);
    }

    public string ProjectFilter
    {
        get => _projectFilter;
        // A null filter is stored as empty, so the tree builder never receives null.
        set { if (SetProperty(ref _projectFilter, value ?? string.Empty)) RebuildTree(); }
    }

    public bool HasAssetFilter => _formats?.Formats is { Count: > 0 };

    public bool AssetsOnly
    {
        get => _assetsOnly;
        set { if (SetProperty(ref _assetsOnly, value)) RebuildTree(); }
    }

    public bool MineOnly
    {
        get => _mineOnly;
        // Only the lock table depends on MineOnly, so only Rebuild runs; the tree filters rebuild
        // only the tree.
        set { if (SetProperty(ref _mineOnly, value)) Rebuild(); }
    }

    public string? Message
    {
        get => _message;
        private set { if (SetProperty(ref _message, value)) OnPropertyChanged(nameof(HasMessage)); }
    }

    public bool HasMessage => _message is not null;

    public bool IsBusy
    {
        get => _isBusy;
        private set => SetProperty(ref _isBusy, value);
    }

    public bool IsForceConfirmOpen
    {
        get => _isForceConfirmOpen;
        private set => SetProperty(ref _isForceConfirmOpen, value);
    }

    /// <summary>
    /// The prompt is computed on read. RequestForceUnlock raises its change first, because
    /// selection changes raise none.
    /// </summary>
    public string ForcePrompt => Localizer.Current.Format("Locks.ForceTitle", Localizer.Current.Plural("Count.Files", ForceTargets().Count));

    public bool IsTableEmpty => Rows.Count == 0;

    public void SelectRows(IEnumerable<LockRowItem> rows)
    {
        // Writes the fields directly, skipping the SelectedRow setter that would collapse the
        // list. Selecting rows A, B and C makes C the SelectedRow.
        _selectedRows = [.. rows];
        _selectedRow = _selectedRows.Count > 0 ? _selectedRows[^1] : null;
        OnPropertyChanged(nameof(SelectedRow));
    }

    /// <summary>
    /// Folder rows are dropped, so only files can become lock targets.
    /// </summary>
    public void SelectFiles(IEnumerable<ProjectTreeRow> rows) => _selectedFiles = [.. rows.Where(r => r.IsFile)];

    /// <summary>Binds to a repository, or detaches (session null). Rebinding drops every outstanding answer.</summary>
    public void Attach(RepositorySession? session)
    {
        // Unsubscribes from the previous service so its events stop rebuilding the views for the
        // new repository.
        if (_locks is not null)
            _locks.Changed -= OnLocksChanged;
        _session = session;
        _locks = session?.Locks;
        _files = [];
        _expanded.Clear();
        Rows.Clear();
        ProjectRows.Clear();
        SelectRows([]);
        _selectedFiles = [];
        Message = null;
        RefreshCommand.RaiseCanExecuteChanged();
        LockCommand.RaiseCanExecuteChanged();
        UnlockCommand.RaiseCanExecuteChanged();
        RequestForceUnlockCommand.RaiseCanExecuteChanged();
        if (_locks is not null)
        {
            _locks.Changed += OnLocksChanged;
            // The refresh is started and not awaited.
            _ = RefreshAsync();
        }
    }

    public async Task RefreshAsync()
    {
        // Snapshot of the service; if Attach swaps it during the awaits, the comparison below
        // drops the stale status message.
        var locks = _locks;
        if (locks is null)
            return;
        IsBusy = true;
        try
        {
            await LoadFilesAsync();
            var result = await locks.RefreshAsync(CancellationToken.None);
            if (ReferenceEquals(locks, _locks))
                Message = result.Status == LockStatus.Ok ? null : Describe(result.Status, "Locks.ListFailed", null);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task LoadFilesAsync()
    {
        var session = _session;
        if (session is null)
            return;
        try
        {
            var files = await session.ListTrackedFilesAsync();
            // The list is discarded if the session changed while it loaded.
            if (ReferenceEquals(session, _session))
            {
                _files = files;
                RebuildTree();
            }
        }
        // Locks remain usable without the project files.
        catch (GitCommandFailedException failed)
        {
            LogFilesFailed(failed);
        }
    }

    private async Task LockAsync()
    {
        var locks = _locks;
        // Lock targets come from the selected file rows first, then the typed path, then the
        // selected change's path.
        var targets = _selectedFiles.Count > 0
            ? _selectedFiles.Select(f => f.Path).ToList()
            : TypedOrChange(useChange: true);
        if (locks is null || targets.Count == 0)
        {
            Message = Localizer.Current["Locks.PickFile"];
            return;
        }

        // A single dash-led path rejects the whole batch before any lock runs, so no path starting
        // with '-' is handed on.
        if (targets.Any(p => p.StartsWith('-')))
        {
            Message = Localizer.Current["Locks.DashPath"];
            return;
        }

        Message = await RunAllAsync(targets, path => locks.LockAsync(path, CancellationToken.None), "lock", "Locks.Locked", "Locks.LockFailed");
    }

    private async Task UnlockAsync(bool force)
    {
        var locks = _locks;
        var selected = _selectedRows;
        // Unlock targets come from the selected lock rows, else the typed path only; the selected
        // change is never used here.
        var targets = selected.Count > 0
            ? selected.Select(r => r.Path).ToList()
            : TypedOrChange(useChange: false);
        if (locks is null || targets.Count == 0)
        {
            Message = Localizer.Current["Locks.PickLock"];
            return;
        }

        if (targets.Any(p => p.StartsWith('-')))
        {
            Message = Localizer.Current["Locks.DashPath"];
            return;
        }

        // A plain unlock refuses if any selected row is known to be another user's, and names the
        // first such owner. Rows whose ownership is unknown (IsMine null) pass, and force skips
        // this check.
        if (!force && selected.FirstOrDefault(r => r.IsMine is false) is { } theirs)
        {
            Message = Localizer.Current.Format("Locks.OwnedBy", theirs.Owner);
            return;
        }
        // A typed path's owner is unknown here: a plain unlock leaves guarding someone else's lock
        // to Git, so a typed path goes straight there.
        // Force goes through the force-confirm overlay.
        Message = await RunAllAsync(
            targets,
            path => locks.UnlockAsync(path, force, CancellationToken.None),
            force ? "force-unlock" : "unlock",
            "Locks.Unlocked",
            force ? "Locks.ForceFailed" : "Locks.UnlockFailed");
    }

    private void RequestForceUnlock()
    {
        // Targets are chosen as in UnlockAsync. With none, the overlay stays closed and the user
        // is asked to pick a lock.
        if (ForceTargets().Count == 0)
        {
            Message = Localizer.Current["Locks.PickLock"];
            return;
        }

        OnPropertyChanged(nameof(ForcePrompt));
        IsForceConfirmOpen = true;
    }

    private Task ConfirmForceUnlockAsync()
    {
        // Closes the overlay before the unlock starts, so it isn't left open while the unlock
        // runs.
        IsForceConfirmOpen = false;
        return UnlockAsync(force: true);
    }

    private List<string> ForceTargets() =>
        _selectedRows.Count > 0
            ? _selectedRows.Select(r => r.Path).ToList()
            : TypedOrChange(useChange: false);

    /// <summary>The typed path if any, else the selected change's project path.</summary>
    private List<string> TypedOrChange(bool useChange)
    {
        // Trims and normalizes separators, so " Content\Maps\A.umap " becomes
        // "Content/Maps/A.umap". An empty typed path falls back to the change path only when
        // useChange is true, and an empty or null result yields an empty list.
        var path = _pathInput.Trim().Replace('\\', '/');
        var target = path.Length > 0 ? path : useChange ? _selectedChangePath() : null;
        return string.IsNullOrEmpty(target) ? [] : [target];
    }

    private async Task<string> RunAllAsync(
        IReadOnlyList<string> paths, Func<string, Task<LockActionResult>> action,
        string verb, string doneKey, string failedKey)
    {
        // Paths are processed one at a time, and every path is attempted even after a failure.
        // Only the first failure is kept for the message.
        var done = new List<string>();
        LockActionResult? failure = null;
        IsBusy = true;
        try
        {
            foreach (var path in paths)
            {
                var result = await action(path);
                LogOperation(verb, path, result.Status);
                if (result.Status == LockStatus.Ok)
                    done.Add(path);
                else
                    failure ??= result;
            }
        }
        finally
        {
            IsBusy = false;
        }

        // Names the first three targets, with an ellipsis when there are more.
        var names = string.Join(", ", done.Take(3).Select(p => p[(p.LastIndexOf('/') + 1)..])) + (done.Count > 3 ? "…" : string.Empty);
        var localizer = Localizer.Current;
        // With done paths "a/x.uasset", "y.uasset", "b/z.umap" and "w", the names read "x.uasset,
        // y.uasset, z.umap…".
        if (failure is null)
            return localizer.Format(doneKey, names);
        var reason = Describe(failure.Status, failedKey, failure.Detail);
        // On a partial success the message is the done message followed by the first failure's
        // reason. When nothing succeeded, only the reason is shown.
        return done.Count == 0 ? reason : localizer.Format(doneKey, names) + " " + reason;
    }

    /// <summary>
    /// The tree is rebuilt as well as the table, because File reads each row's lock owner from the
    /// service's cache.
    /// </summary>
    private void OnLocksChanged(object? sender, EventArgs e) => _ui.Post(() => { Rebuild(); RebuildTree(); });

    private void Rebuild()
    {
        var last = _locks?.Last;
        var rows = new List<LockRowItem>();
        // Only an Ok snapshot yields rows; a failed or missing one empties the table.
        if (last is { Status: LockStatus.Ok })
        {
            // When ownership isn't known the Mine filter can't apply, so every lock stays listed.
            var filter = _mineOnly && last.OwnershipKnown;
            // Rows are sorted by path without regard to case.
            rows.AddRange(last.Locks.Where(l => !filter || l.IsMine == true)
                .OrderBy(l => l.Path, StringComparer.OrdinalIgnoreCase).Select(l => new LockRowItem(l)));
        }

        // The selection is carried over by path across rebuilds. Paths whose locks disappeared
        // drop out of it.
        var selected = _selectedRows.Select(r => r.Path).ToHashSet(StringComparer.Ordinal);
        Rows.Clear();
        foreach (var row in rows)
            Rows.Add(row);
        SelectRows(rows.Where(r => selected.Contains(r.Path)));
        OnPropertyChanged(nameof(IsTableEmpty));
    }

    private void RebuildTree()
    {
        // The null-forgiving use of _formats holds because HasAssetFilter is true only when
        // _formats is not null.
        var source = _assetsOnly && HasAssetFilter
            ? _files.Where(f => _formats!.Find(f) is not null)
            : _files;
        // The builder is given Toggle for folder rows and File as the factory for file rows.
        var rows = FileTreeBuilder.Build(source, _expanded, _projectFilter, Toggle, File);
        ProjectRows.Clear();
        foreach (var row in rows)
            ProjectRows.Add(row);
    }

    private ProjectTreeRow File(string path, string name, int depth)
    {
        // Lock state is a cache: no lock visible means unknown, not free.
        var info = _locks?.Find(path);
        return new ProjectTreeRow(path, name, depth, isFolder: false, isExpanded: false, Toggle)
        {
            LockOwner = info?.Owner,
            IsLockedByMe = info?.IsMine == true,
        };
    }

    private void Toggle(ProjectTreeRow folder)
    {
        // Remove returns false when the path wasn't expanded, so this adds it; the pair toggles
        // the folder.
        if (!_expanded.Remove(folder.Path))
            _expanded.Add(folder.Path);
        RebuildTree();
    }

    /// <summary>
    /// The arms are checked in order. The three specific statuses ignore any detail, then a
    /// non-blank detail is appended, and otherwise a generic failure message is used.
    /// </summary>
    private static string Describe(LockStatus status, string failureKey, string? detail) => Localizer.Current switch
    {
        var c when status == LockStatus.LfsNotInstalled => c["Locks.NoLfs"],
        var c when status == LockStatus.NoRemote => c["Locks.NoRemote"],
        var c when status == LockStatus.TimedOut => c["Locks.TimedOut"],
        var c when !string.IsNullOrWhiteSpace(detail) => c.Format("Locks.FailedBecause", c[failureKey], detail.Trim()),
        var c => c.Format("Locks.FailedUnknown", c[failureKey]),
    };

    /// <summary>
    /// The logging body is source-generated from this attribute; the verb, path and status land in
    /// structured fields.
    /// </summary>
    [LoggerMessage(EventId = 8300, EventName = "Gui.LockOperation", Level = LogLevel.Information, Message = "Lock UI operation {Verb} on {Path}: {Status}")]
    private partial void LogOperation(string verb, string path, LockStatus status);

    /// <summary>
    /// Logged when the tracked file list can't be read; the lock table still works without it.
    /// </summary>
    [LoggerMessage(EventId = 8301, EventName = "Gui.ProjectFilesFailed", Level = LogLevel.Warning, Message = "The project files for the lock tree could not be read")]
    private partial void LogFilesFailed(Exception exception);
}
