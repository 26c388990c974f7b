/*
 * Ties the repository tabs, the named workspaces and the per-repository child view models into one
 * window state. The Workspace holds the open repositories and the WorkspaceCatalog holds the named
 * workspaces. SyncWithWorkspace copies the Workspace into the Repositories collection, marks the
 * active tab and, when the active session changes, AttachViews hands that session to every child
 * view. OpenPathAsync lets a newer request cancel an older one through a shared
 * CancellationTokenSource. Switching, creating or deleting a workspace first detaches the views
 * with AttachViews(null), then calls the catalog, then syncs again. InitializeAsync restores the
 * catalog before the first sync, and CloseForExit detaches and disposes synchronously.
 */
using System.Collections.ObjectModel;
using Graft.Application;
using Graft.Application.Logging;
using Graft.Application.Workspaces;
using Graft.Gui.Localization;
using Graft.Gui.Mvvm;
using Graft.Gui.Services;
using Microsoft.Extensions.Logging;

namespace Graft.Gui.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    private readonly LicenseViewModel? _license;
    private readonly IFolderPicker _folderPicker;
    private readonly Workspace _workspace;
    private readonly WorkspaceCatalog _catalog;
    private readonly ILogLevelControl _logLevel;
    private readonly ILogger<MainWindowViewModel> _logger;
    /// <summary>
    /// Token source of the newest open in flight, or null when none runs. An open clears it only if
    /// it still owns it, so an older, superseded open never resets IsOpening or disposes the newer
    /// source.
    /// </summary>
    private CancellationTokenSource? _openCancellation;
    private string? _repositoryPath;
    private string? _message;
    private bool _isOpening;
    /// <summary>
    /// Session currently handed to the child views. SyncWithWorkspace compares it by reference with
    /// the workspace's active session to decide whether the views must be re-attached.
    /// </summary>
    private Graft.Application.Repositories.RepositorySession? _session;
    private WelcomeViewModel? _welcome;
    private bool _isNamingWorkspace;
    private bool _isDeleteWorkspaceConfirmOpen;
    private bool _renamingWorkspace;
    /// <summary>
    /// Starts at 100%; the UiScale setter clamps every new value into 0.75–2.0.
    /// </summary>
    private double _uiScale = 1;
    /// <summary>
    /// Never null, because the WorkspaceNameDraft setter maps null to an empty string.
    /// </summary>
    private string _workspaceNameDraft = string.Empty;

    public FileInspectorViewModel Inspector { get; } = new();

    public ObservableCollection<RepositoryListItem> Repositories { get; } = [];
    public ObservableCollection<WorkspaceListItem> Workspaces { get; } = [];

    public MainWindowViewModel(
        IFolderPicker folderPicker,
        Workspace workspace,
        WorkspaceCatalog catalog,
        ILogLevelControl logLevel,
        string logDirectory,
        ChangesViewModel changes,
        CommitPanelViewModel commitPanel,
        HistoryViewModel history,
        BranchesViewModel branches,
        LocksViewModel locks,
        ILogger<MainWindowViewModel> logger)
    {
        _folderPicker = folderPicker;
        _workspace = workspace;
        _catalog = catalog;
        _logLevel = logLevel;
        _logger = logger;
        LogDirectory = logDirectory;
        Changes = changes;
        CommitPanel = commitPanel;
        History = history;
        // Detail views in History open files in the shared Inspector rather than their own.
        History.Details.Inspect = Inspector.Open;
        Branches = branches;
        Popover = new BranchPopoverViewModel(branches);
        // The returned task is discarded, so the branches view does not wait for the open;
        // OpenPathAsync handles its own cancellation and errors reported in the result.
        Branches.OpenRepositoryRequested += (_, path) => _ = OpenPathAsync(path);
        Locks = locks;
        // The workspace also changes beneath the window (a module closes a repository through it,
        // a caller opens one directly): its events bring the tabs and views in step. They can be
        // raised off the UI thread, so the sync is posted.
        EventHandler<WorkspaceRepositoryEventArgs> follow = (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(SyncWithWorkspace);
        _workspace.ActiveChanged += follow;
        _workspace.RepositoryClosed += follow;
        OpenRepositoryCommand = new AsyncRelayCommand(PickAndOpenAsync);
        BeginCreateWorkspaceCommand = new RelayCommand(() => BeginWorkspaceNaming(renaming: false));
        // Rename is enabled only while the catalog has an active workspace.
        BeginRenameWorkspaceCommand = new RelayCommand(
            () => BeginWorkspaceNaming(renaming: true),
            () => _catalog.Active is not null);
        // Enabled only when the trimmed draft is non-empty, so a draft of "   " keeps the button
        // disabled; the WorkspaceNameDraft setter re-raises this check on each edit.
        CommitWorkspaceNameCommand = new AsyncRelayCommand(
            CommitWorkspaceNameAsync,
            () => _workspaceNameDraft.Trim().Length > 0);
        CancelWorkspaceNamingCommand = new RelayCommand(() => IsNamingWorkspace = false);
        // Requires more than one listed workspace, so the last workspace can never be deleted;
        // DeleteWorkspaceAsync repeats the check when it runs.
        DeleteWorkspaceCommand = new RelayCommand(
            () => IsDeleteWorkspaceConfirmOpen = true,
            () => Workspaces.Count > 1 && _catalog.Active is not null);
        ConfirmDeleteWorkspaceCommand = new AsyncRelayCommand(DeleteWorkspaceAsync);
        CancelDeleteWorkspaceCommand = new RelayCommand(() => IsDeleteWorkspaceConfirmOpen = false);
        // Fills the workspace list from the catalog as it stands now; InitializeAsync reloads it
        // again after the restore.
        ReloadWorkspaces();
        // After each commit the history is refreshed; the refresh task is not awaited.
        CommitPanel.Committed += (_, _) => History.RefreshCommand.ExecuteAsync();
        // On a language change the recent list is reloaded and the views are re-attached to the
        // same session with watch: false, because its watcher was already started on the first
        // attach.
        Localizer.Current.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(Localizer.Language))
            {
                return;
            }
            _welcome?.ReloadRecent();
            var session = _session;
            if (session is not null)
            {
                AttachViews(session, watch: false);
            }
        };
    }

    public ChangesViewModel Changes { get; }
    public CommitPanelViewModel CommitPanel { get; }
    public HistoryViewModel History { get; }
    public BranchesViewModel Branches { get; }
    public BranchPopoverViewModel Popover { get; }
    public LocksViewModel Locks { get; }
    public StashViewModel? Stash { get; init; }
    public UpdatesViewModel? Updates { get; init; }

    /// <summary>
    /// Setting a license subscribes to its IsFull changes so bindings on HasProFeatures update;
    /// with no license HasProFeatures stays true.
    /// </summary>
    public LicenseViewModel? License
    {
        get => _license;
        init
        {
            _license = value;
            if (value is not null)
            {
                value.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(LicenseViewModel.IsFull))
                    {
                        OnPropertyChanged(nameof(HasProFeatures));
                    }
                };
            }
        }
    }

    /// <summary>False when a missing or invalid license enters the free tier;
    /// pro controls are replaced by an upgrade prompt.</summary>
    public bool HasProFeatures => _license?.IsFull ?? true;
    /// <summary>
    /// Example: 2.5 is stored as 2.0 and 0.5 as 0.75; SetProperty then compares the clamped value.
    /// </summary>
    public double UiScale { get => _uiScale; set => SetProperty(ref _uiScale, Math.Clamp(value, 0.75, 2.0)); }
    public TerminalViewModel? Terminal { get; init; }
    public RepositoryIdentityViewModel? Identity { get; init; }
    public BranchesPageViewModel? BranchesPage { get; init; }

    /// <summary>
    /// Setting a welcome model forwards its IsOpen changes as IsWelcomeVisible changes.
    /// </summary>
    public WelcomeViewModel? Welcome
    {
        get => _welcome;
        init
        {
            _welcome = value;
            if (value is not null)
            {
                value.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(WelcomeViewModel.IsOpen))
                    {
                        OnPropertyChanged(nameof(IsWelcomeVisible));
                    }
                };
            }
        }
    }

    /// <summary>The welcome page shows before a workspace is opened and from
    /// the toolbar afterwards; any open workspace switches to repository view.</summary>
    public bool IsWelcomeVisible => !HasRepository || (_welcome?.IsOpen ?? false);
    public PullRequestsViewModel? PullRequests { get; init; }
    public PipelinesViewModel? Pipelines { get; init; }
    public AsyncRelayCommand OpenRepositoryCommand { get; }

    public string ActiveWorkspaceName => _catalog.Active?.Name ?? string.Empty;
    /// <summary>
    /// Both this flag and IsDeleteWorkspaceConfirmOpen feed IsWorkspaceMenuVisible, so each setter
    /// raises that property when its own value changes.
    /// </summary>
    public bool IsNamingWorkspace
    {
        get => _isNamingWorkspace;
        private set
        {
            if (SetProperty(ref _isNamingWorkspace, value))
            {
                OnPropertyChanged(nameof(IsWorkspaceMenuVisible));
            }
        }
    }

    public bool IsDeleteWorkspaceConfirmOpen
    {
        get => _isDeleteWorkspaceConfirmOpen;
        private set
        {
            if (SetProperty(ref _isDeleteWorkspaceConfirmOpen, value))
            {
                OnPropertyChanged(nameof(IsWorkspaceMenuVisible));
            }
        }
    }

    public bool IsWorkspaceMenuVisible => !IsNamingWorkspace && !IsDeleteWorkspaceConfirmOpen;

    /// <summary>
    /// Built on each read from the active name; ReloadWorkspaces raises its change after the
    /// catalog changes.
    /// </summary>
    public string DeleteWorkspaceQuestion =>
        Localizer.Current.Format("Workspaces.DeleteConfirm", ActiveWorkspaceName);

    public bool IsRenamingWorkspace
    {
        get => _renamingWorkspace;
        private set => SetProperty(ref _renamingWorkspace, value);
    }

    public string WorkspaceNameDraft
    {
        get => _workspaceNameDraft;
        set
        {
            if (SetProperty(ref _workspaceNameDraft, value ?? string.Empty))
            {
                CommitWorkspaceNameCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public RelayCommand BeginCreateWorkspaceCommand { get; }
    public RelayCommand BeginRenameWorkspaceCommand { get; }
    public AsyncRelayCommand CommitWorkspaceNameCommand { get; }
    public RelayCommand CancelWorkspaceNamingCommand { get; }
    public RelayCommand DeleteWorkspaceCommand { get; }
    public AsyncRelayCommand ConfirmDeleteWorkspaceCommand { get; }
    public RelayCommand CancelDeleteWorkspaceCommand { get; }

    /// <summary>
    /// A non-null path closes the welcome page; HasRepository and IsWelcomeVisible derive from this
    /// value, so both are raised on every change.
    /// </summary>
    public string? RepositoryPath
    {
        get => _repositoryPath;
        private set
        {
            if (SetProperty(ref _repositoryPath, value))
            {
                if (value is not null)
                {
                    _welcome?.CloseCommand.Execute(null);
                }
                OnPropertyChanged(nameof(HasRepository));
                OnPropertyChanged(nameof(IsWelcomeVisible));
            }
        }
    }

    public bool HasRepository => RepositoryPath is not null;

    public string? Message
    {
        get => _message;
        private set
        {
            if (SetProperty(ref _message, value))
            {
                OnPropertyChanged(nameof(HasMessage));
            }
        }
    }

    public bool HasMessage => Message is not null;

    public bool IsOpening
    {
        get => _isOpening;
        private set => SetProperty(ref _isOpening, value);
    }

    public string LogDirectory { get; }

    /// <summary>
    /// The mode lives in the log level control, not here. Setting the same value does nothing;
    /// otherwise the new mode is logged with the effective level read after the change.
    /// </summary>
    public bool DiagnosticMode
    {
        get => _logLevel.DiagnosticMode;
        set
        {
            if (_logLevel.DiagnosticMode == value)
            {
                return;
            }
            _logLevel.DiagnosticMode = value;
            LogDiagnosticMode(value, _logLevel.Level);
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Shown through Message, so HasMessage follows.
    /// </summary>
    public void ReportError(string message) => Message = message;

    /// <summary>
    /// IsOpening covers only the restore. Missing paths are joined with ", ", so two missing
    /// repositories produce one message listing both. If the restore throws, the finally block
    /// still clears IsOpening, but the sync and reload below do not run.
    /// </summary>
    public async Task InitializeAsync()
    {
        IsOpening = true;
        try
        {
            var restored = await _catalog.RestoreAsync(CancellationToken.None);
            if (restored.Missing.Count > 0)
            {
                Message = Localizer.Current.Format(
                    "Workspace.Missing",
                    string.Join(", ", restored.Missing.Select(m => m.Path)));
            }
        }
        finally
        {
            IsOpening = false;
        }

        SyncWithWorkspace();
        ReloadWorkspaces();
    }

    /// <summary>
    /// Newest request wins. If A is opening and B starts, B installs its own source and cancels
    /// A's; A then either throws OperationCanceledException or returns with cancellation requested,
    /// and either way is only logged as superseded.
    /// </summary>
    public async Task OpenPathAsync(string path)
    {
        LogOpenRequested(path);
        var priorOpen = _openCancellation;
        var cancellation = new CancellationTokenSource();
        // The new source is stored before awaiting the cancel, so an open that begins during that
        // await cancels this one in turn.
        _openCancellation = cancellation;
        if (priorOpen is not null)
        {
            await priorOpen.CancelAsync();
        }

        IsOpening = true;
        try
        {
            var result = await _workspace.OpenAsync(path, cancellation.Token);
            // The open may complete despite a late cancel; its result is discarded so it cannot
            // replace the newer request's repository.
            if (cancellation.IsCancellationRequested)
            {
                LogOpenSuperseded(path);
                return;
            }

            if (result.Repository is not null)
            {
                Message = null;
                SyncWithWorkspace();
                _welcome?.CloseCommand.Execute(null);
                // The open recorded the repository as recent; the welcome page lists it at once.
                _welcome?.ReloadRecent();
                LogOpened(result.Repository.Location.WorkTreeRoot);
            }
            else
            {
                // On failure the current repository stays attached and only the message changes.
                Message = result.Error;
                LogOpenFailed(path, result.Error ?? string.Empty);
            }
        }
        catch (OperationCanceledException)
        {
            LogOpenSuperseded(path);
        }
        finally
        {
            // Only the request that still owns the field ends the busy state and disposes its
            // source; a superseded request leaves both to the newer one.
            if (ReferenceEquals(_openCancellation, cancellation))
            {
                _openCancellation = null;
                IsOpening = false;
                cancellation.Dispose();
            }
        }
    }

    /// <summary>
    /// A null or blank selection, as from a dismissed dialog, opens nothing.
    /// </summary>
    private async Task PickAndOpenAsync()
    {
        var selected = await _folderPicker.PickFolderAsync(
            Localizer.Current.Get("Repository.Open"),
            CancellationToken.None);
        if (!string.IsNullOrWhiteSpace(selected))
        {
            await OpenPathAsync(selected);
        }
    }

    /// <summary>
    /// Choosing the already active workspace only closes the delete confirmation. Otherwise a
    /// pending open is cancelled before the switch.
    /// </summary>
    private async Task SwitchWorkspaceAsync(string id)
    {
        IsDeleteWorkspaceConfirmOpen = false;
        if (_catalog.Active?.Id == id)
        {
            return;
        }
        var previous = _openCancellation;
        if (previous is not null)
        {
            await previous.CancelAsync();
        }

        IsOpening = true;
        try
        {
            // The outgoing workspace went dormant on the core side; release
            // every view's stream subscriptions before the new one starts.
            AttachViews(null);
            var result = await _catalog.SwitchAsync(id, CancellationToken.None);
            // Sets or clears Message, so a warning from an earlier workspace does not carry over.
            ReportMissing(result);
            SyncWithWorkspace();
            ReloadWorkspaces();
            _welcome?.ReloadRecent();
        }
        finally
        {
            IsOpening = false;
        }
    }

    /// <summary>
    /// Rename prefills the draft with the current name while create starts empty; the delete
    /// confirmation is closed so only one editor shows in the menu.
    /// </summary>
    private void BeginWorkspaceNaming(bool renaming)
    {
        IsDeleteWorkspaceConfirmOpen = false;
        IsRenamingWorkspace = renaming;
        WorkspaceNameDraft = renaming ? ActiveWorkspaceName : string.Empty;
        IsNamingWorkspace = true;
    }

    /// <summary>
    /// The draft is trimmed again here because the command can run with a blank draft if it
    /// bypasses CanExecute. The naming editor closes before any await.
    /// </summary>
    private async Task CommitWorkspaceNameAsync()
    {
        var name = _workspaceNameDraft.Trim();
        if (name.Length == 0)
        {
            return;
        }

        IsNamingWorkspace = false;
        if (_renamingWorkspace)
        {
            if (_catalog.Active is { } active)
            {
                await _catalog.RenameAsync(active.Id, name);
            }
        }
        else
        {
            // Create made the new empty workspace active and dormant; drop the
            // old one's updates first (otherwise its stream overwrites the new
            // empty state), then adopt it immediately — no open needed.
            AttachViews(null);
            await _catalog.CreateAsync(name, CancellationToken.None);
            Message = null;
            SyncWithWorkspace();
        }

        ReloadWorkspaces();
        _welcome?.ReloadRecent();
    }

    /// <summary>
    /// The guard is re-checked because the workspace list or active workspace may have changed
    /// since the confirmation opened.
    /// </summary>
    private async Task DeleteWorkspaceAsync()
    {
        IsDeleteWorkspaceConfirmOpen = false;
        if (_catalog.Active is not { } active || Workspaces.Count <= 1)
        {
            return;
        }
        AttachViews(null);
        await _catalog.DeleteAsync(active.Id, CancellationToken.None);
        SyncWithWorkspace();
        ReloadWorkspaces();
        _welcome?.ReloadRecent();
    }

    /// <summary>
    /// Rebuilds the list from scratch. Each item gets SwitchWorkspaceAsync as its action and is
    /// flagged active by comparing ids with the active workspace read before clearing.
    /// </summary>
    private void ReloadWorkspaces()
    {
        var active = _catalog.Active;
        Workspaces.Clear();
        foreach (var workspace in _catalog.List())
        {
            Workspaces.Add(new WorkspaceListItem(
                workspace.Id,
                workspace.Name,
                workspace.Id == active?.Id,
                SwitchWorkspaceAsync));
        }

        OnPropertyChanged(nameof(ActiveWorkspaceName));
        OnPropertyChanged(nameof(DeleteWorkspaceQuestion));
        DeleteWorkspaceCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// A null result or an empty Missing list clears Message.
    /// </summary>
    private void ReportMissing(WorkspaceRestoreResult restored) =>
        Message = restored?.Missing is { Count: > 0 } missing
            ? Localizer.Current.Format("Workspace.Missing", string.Join(", ", missing.Select(m => m.Path)))
            : null;

    /// <summary>
    /// The views are re-synced only when the workspace reports that the activation happened.
    /// </summary>
    public async Task ActivateAsync(string path)
    {
        if (await _workspace.ActivateAsync(path, CancellationToken.None))
        {
            SyncWithWorkspace();
        }
    }

    /// <summary>
    /// Detaching happens only when the closed path is the active repository and a session is
    /// attached; closing a background tab leaves the views alone.
    /// </summary>
    public async Task CloseAsync(string path)
    {
        if (_session is not null && _workspace.Active?.Path == path)
        {
            // Closing the active workspace releases its repository so file
            // locks are freed; the tab list then shows the next one's repo.
            AttachViews(null);
        }
        await _workspace.CloseAsync(path, CancellationToken.None);
        SyncWithWorkspace();
    }

    /// <summary>Called once, right before the window exits: detaches UI handlers, stops
    /// watchers and disposes the workspace. Runs synchronously so the final save
    /// completes before the process goes away.</summary>
    public void CloseForExit()
    {
        // Detaching first stops the views and the watcher before the workspace is disposed;
        // blocking on DisposeAsync keeps the final save inside this call.
        AttachViews(null);
        _workspace.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }

    /// <summary>
    /// Updates the tab collection in place instead of rebuilding it, so existing items and their
    /// bindings survive.
    /// </summary>
    private void SyncWithWorkspace()
    {
        var paths = _workspace.Repositories.Select(r => r.Path).ToList();
        // Removal runs back to front so each RemoveAt leaves the indices still to visit unchanged.
        for (var i = Repositories.Count - 1; i >= 0; i--)
        {
            if (!paths.Contains(Repositories[i].Path))
            {
                Repositories.RemoveAt(i);
            }
        }

        // Example: tabs [A, B, C] with workspace order [C, A]. Removal gives [A, C]; at i = 0, C
        // sits at index 1 and moves to 0, giving [C, A]; at i = 1, A is already in place.
        for (var i = 0; i < paths.Count; i++)
        {
            var existing = Repositories.FirstOrDefault(r => r.Path == paths[i]);
            if (existing is null)
            {
                Repositories.Insert(i, new RepositoryListItem(paths[i], ActivateAsync, CloseAsync));
            }
            else if (Repositories.IndexOf(existing) != i)
            {
                Repositories.Move(Repositories.IndexOf(existing), i);
            }
        }

        var active = _workspace.Active;
        foreach (var repository in Repositories)
        {
            repository.IsActive = repository.Path == active?.Path;
        }

        // Re-attaching happens only when the active session object changed, so a plain resync does
        // not restart every view's subscriptions.
        if (!ReferenceEquals(active?.Session, _session))
        {
            AttachViews(active?.Session);
        }

        // With no active repository the path becomes null, HasRepository turns false and the
        // welcome page shows again.
        RepositoryPath = active?.Location.WorkTreeRoot;
        Terminal?.Attach(RepositoryPath);
    }

    /// <summary>
    /// Passing null detaches every view. Optional views are skipped when absent, and the watcher
    /// starts only after all views are attached, and only when watch is true.
    /// </summary>
    private void AttachViews(Graft.Application.Repositories.RepositorySession? session, bool watch = true)
    {
        _session = session;
        Changes.LockLookup = session?.Locks;
        Changes.Attach(session);
        CommitPanel.Attach(session);
        Branches.Attach(session);
        History.Attach(session);
        Locks.Attach(session);
        Stash?.Attach(session);
        PullRequests?.Attach(session);
        Pipelines?.Attach(session);
        Identity?.Attach(session);
        Inspector.Attach(session);
        if (watch)
        {
            session?.StartWatching();
        }
    }

    /// <summary>
    /// Source-generated logging methods, each writing through _logger with a fixed event id and
    /// level.
    /// </summary>
    [LoggerMessage(EventId = 8010, EventName = "Gui.RepositoryOpenRequested", Level = LogLevel.Debug, Message = "Repository open requested: {Path}")]
    private partial void LogOpenRequested(string path);

    [LoggerMessage(EventId = 8011, EventName = "Gui.RepositoryOpened", Level = LogLevel.Information, Message = "Repository opened: {Path}")]
    private partial void LogOpened(string path);

    [LoggerMessage(EventId = 8012, EventName = "Gui.RepositoryOpenFailed", Level = LogLevel.Warning, Message = "Repository {Path} was not opened: {Error}")]
    private partial void LogOpenFailed(string path, string error);

    [LoggerMessage(EventId = 8013, EventName = "Gui.RepositoryOpenSuperseded", Level = LogLevel.Debug, Message = "Opening of {Path} was cancelled by a newer request")]
    private partial void LogOpenSuperseded(string path);

    [LoggerMessage(EventId = 8014, EventName = "Gui.DiagnosticModeChanged", Level = LogLevel.Information, Message = "Diagnostic mode {Enabled}, effective level {Level}")]
    private partial void LogDiagnosticMode(bool enabled, Microsoft.Extensions.Logging.LogLevel level);
}
