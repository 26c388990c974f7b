using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Graft.Core.Text;
using Graft.Sdk;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Graft.Modules.Agents.Tasks;

/// <summary>
/// Shows the repository's task folder as a kanban with one column per task status.
/// A task's menu assigns it to an agent; the agent that drove a task moves it when it finishes.
/// The toolbar can also auto-assign every backlog task to a chosen agent, up to a configurable number of
/// parallel sessions.
/// </summary>
public sealed partial class AgentTasksViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Captured on the constructing thread, so timer and file-watcher callbacks can be posted back
    /// to it; null means Post runs callbacks inline on the calling thread.
    /// </summary>
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;
    private readonly IGraftApp _app;
    private readonly AgentTaskFolders _folders;
    private readonly Func<AgentTask, AgentProfile, Task<AgentSession?>> _startAgent;
    private readonly ILogger<AgentTasksViewModel> _logger;
    private readonly TimeSpan _checksInterval;
    private AgentTaskBoard? _board;
    private FileSystemWatcher? _watcher;
    private Timer? _debounce;
    private Timer? _checksTimer;
    private bool _isVisible;
    private bool _checksRunning;
    private int _repositoryGeneration;

    private bool _isComposerOpen;
    private bool _isRemoveConfirmOpen;
    private bool _autoRunning;
    private string _newFolderText = "docs/tasks";
    private bool _ignoreFolder = true;
    private string _newTitle = string.Empty;
    private string _newDescription = string.Empty;
    private AgentAutoAssign _auto = AgentAutoAssign.Off;
    private AgentProfile? _autoProfile;
    private string _moveFolderText = string.Empty;
    private bool _moveFiles = true;
    private bool _isFolderEditorOpen;
    private string? _message;

    // Tasks auto-assignment already gave a first try. Re-trying the same backlog would only repeat the
    // failure, so an attempt — succeeded or not — keeps a task out from then on.
    private readonly HashSet<string> _autoTried = new(StringComparer.Ordinal);

    public AgentTasksViewModel(
        IGraftApp app,
        AgentTaskFolders folders,
        Func<AgentTask, AgentProfile, Task<AgentSession?>> startAgent,
        ILogger<AgentTasksViewModel>? logger = null,
        TimeSpan? checksInterval = null)
    {
        ArgumentNullException.ThrowIfNull(app);
        ArgumentNullException.ThrowIfNull(folders);
        ArgumentNullException.ThrowIfNull(startAgent);

        AgentsTexts.EnsureRegistered();
        _app = app;
        _folders = folders;
        _startAgent = startAgent;
        _logger = logger ?? NullLogger<AgentTasksViewModel>.Instance;
        _checksInterval = checksInterval ?? TimeSpan.FromSeconds(60);

        Columns = new List<AgentTaskColumn>(Enum.GetValues<AgentTaskStatus>()
            .Select(s => new AgentTaskColumn(s))).AsReadOnly();

        SetupCommand = new AgentCommand(Setup, () => HasRepository);
        RefreshCommand = new AgentCommand(Refresh);
        OpenComposerCommand = new AgentCommand(() => IsComposerOpen = true);
        CancelComposerCommand = new AgentCommand(() => IsComposerOpen = false);
        CreateCommand = new AgentCommand(Create);
        OpenInstructionsCommand = new AgentCommand(() => InstructionsOpenRequested?.Invoke(this, EventArgs.Empty));
        AskRemoveTrackingCommand = new AgentCommand(() => IsRemoveConfirmOpen = true);
        OpenFolderEditorCommand = new AgentCommand(OpenFolderEditor);
        CancelFolderEditorCommand = new AgentCommand(() => IsFolderEditorOpen = false);
        ApplyFolderCommand = new AgentCommand(ApplyFolder);
        CancelRemoveTrackingCommand = new AgentCommand(() => IsRemoveConfirmOpen = false);
        ForgetTrackingCommand = new AgentCommand(() => RemoveTracking(deleteFiles: false));
        DeleteTrackingCommand = new AgentCommand(() => RemoveTracking(deleteFiles: true));
        MoreSessionsCommand = new AgentCommand(() => MaxSessions++, () => MaxSessions < AgentAutoAssign.MaxSessionsLimit);
        FewerSessionsCommand = new AgentCommand(() => MaxSessions--, () => MaxSessions > 1);

        app.RepositoryChanged += (_, _) => Attach();
        Attach();
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler<AgentTaskItem>? OpenRequested;
    public event EventHandler? InstructionsOpenRequested;

    public AgentsStrings Strings => AgentsStrings.Instance;
    public IReadOnlyList<AgentProfile> Executors => AgentTaskItem.Executors;
    public IReadOnlyList<AgentTaskColumn> Columns { get; }
    public AgentTaskBoard? Board => _board;
    public bool HasRepository => _app.RepositoryPath is not null;
    public bool HasBoard => _board is not null;

    // True while a repository is open but no task folder is tracked yet (the "not set up" state).
    public bool NeedsSetup => HasRepository && _board is null;
    public bool NoRepository => !HasRepository;

    /// <summary>
    /// Whether the tab is on screen. Pull-request status is fetched over the network, so the checks only run while
    /// the tab is shown; on every other tab the Tasks view does no hosting traffic at all.
    /// </summary>
    public bool IsVisible
    {
        get => _isVisible;
        set
        {
            if (_isVisible == value)
            {
                return;
            }

            _isVisible = value;
            if (value)
            {
                // The timer is created once and only re-armed afterwards; its callback posts, so
                // the refresh touches the columns on the captured context, not a pool thread.
                _checksTimer ??= new Timer(_ => Post(() => RefreshChecksAsync()));
                _checksTimer.Change(_checksInterval, _checksInterval);
                // Runs at once on becoming visible instead of waiting a full interval, so
                // returning to the tab shows fresh badges.
                RefreshChecksAsync();
            }
            else
            {
                // Only disarms the timer; it is kept for the next time the tab is shown and
                // disposed in Dispose.
                _checksTimer?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            }
        }
    }

    public int TaskCount => Columns.Sum(c => c.Tasks.Count);

    /// <summary>The tracked folder as shown to the user — relative to the repository.</summary>
    public string? FolderText
    {
        get
        {
            var board = _board;
            return board is null || _app.RepositoryPath is not { } repository
                ? null
                : Path.GetRelativePath(repository, board.Folder).Replace('\\', '/');
        }
    }

    /// <summary>Absolute path of the tracked folder, for the folder browse dialog.</summary>
    public string? FolderPath => _board?.Folder;

    /// <summary>The tasks folder that setup creates, relative to the repository.</summary>
    public string NewFolderText
    {
        get => _newFolderText;
        set => Set(ref _newFolderText, value ?? string.Empty);
    }

    public bool IsFolderEditorOpen
    {
        get => _isFolderEditorOpen;
        set => Set(ref _isFolderEditorOpen, value);
    }

    public string MoveFolderText
    {
        get => _moveFolderText;
        set => Set(ref _moveFolderText, value ?? string.Empty);
    }

    public bool MoveFiles
    {
        get => _moveFiles;
        set => Set(ref _moveFiles, value);
    }

    /// <summary>Fills the editor from the native folder dialog, as a repository-relative path.</summary>
    public void PickFolder(string fullPath)
    {
        ArgumentException.ThrowIfNullOrEmpty(fullPath);

        if (_app.RepositoryPath is not { } repository)
        {
            return;
        }

        var relative = Path.GetRelativePath(repository, fullPath).Replace('\\', '/');
        if (relative == "." || relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative))
        {
            Message = Texts.Get("Agents.TaskFolderInvalid");
            return;
        }

        Message = null;
        MoveFolderText = relative;
    }

    public bool IgnoreFolder
    {
        get => _ignoreFolder;
        set => Set(ref _ignoreFolder, value);
    }

    public bool IsIgnored
    {
        get => _app.RepositoryPath is { } repository && _folders.IsIgnored(repository);
        set
        {
            if (_app.RepositoryPath is not { } repository || value == IsIgnored)
            {
                return;
            }

            Try(() => _folders.SetIgnored(repository, value));
            Raise(nameof(IsIgnored));
        }
    }

    public bool AutoAssign
    {
        get => _auto.IsOn;
        set
        {
            if (value != _auto.IsOn)
            {
                SaveAuto(_auto with { ProfileId = value ? AutoProfile?.Id : null });
            }
        }
    }

    public AgentProfile? AutoProfile
    {
        get => _autoProfile
            ?? Executors.FirstOrDefault(p => p.Id == _auto.ProfileId)
            ?? Executors.FirstOrDefault();
        set
        {
            if (value is null || value == AutoProfile)
            {
                return;
            }

            _autoProfile = value;
            if (_auto.IsOn)
            {
                SaveAuto(_auto with { ProfileId = value.Id });
            }
            else
            {
                Raise(nameof(AutoProfile));
            }
        }
    }

    public int MaxSessions
    {
        get => _auto.MaxSessions;
        set
        {
            var clamped = Math.Clamp(value, 1, AgentAutoAssign.MaxSessionsLimit);
            if (clamped != _auto.MaxSessions)
            {
                SaveAuto(_auto with { MaxSessions = clamped });
            }
        }
    }

    public bool IsComposerOpen
    {
        get => _isComposerOpen;
        set => Set(ref _isComposerOpen, value);
    }

    public bool IsRemoveConfirmOpen
    {
        get => _isRemoveConfirmOpen;
        set => Set(ref _isRemoveConfirmOpen, value);
    }

    public string NewTitle
    {
        get => _newTitle;
        set => Set(ref _newTitle, value ?? string.Empty);
    }

    public string NewDescription
    {
        get => _newDescription;
        set => Set(ref _newDescription, value ?? string.Empty);
    }

    public string? Message
    {
        get => _message;
        private set
        {
            if (Set(ref _message, value))
            {
                Raise(nameof(HasMessage));
            }
        }
    }

    public bool HasMessage => _message is not null;

    public AgentCommand SetupCommand { get; }
    public AgentCommand RefreshCommand { get; }
    public AgentCommand OpenComposerCommand { get; }
    public AgentCommand CancelComposerCommand { get; }
    public AgentCommand CreateCommand { get; }
    public AgentCommand OpenInstructionsCommand { get; }
    public AgentCommand AskRemoveTrackingCommand { get; }
    public AgentCommand OpenFolderEditorCommand { get; }
    public AgentCommand CancelFolderEditorCommand { get; }
    public AgentCommand ApplyFolderCommand { get; }
    public AgentCommand CancelRemoveTrackingCommand { get; }
    public AgentCommand ForgetTrackingCommand { get; }
    public AgentCommand DeleteTrackingCommand { get; }
    public AgentCommand MoreSessionsCommand { get; }
    public AgentCommand FewerSessionsCommand { get; }

    public void Refresh()
    {
        var tasks = _board?.List() ?? Array.Empty<AgentTask>();
        foreach (var column in Columns)
        {
            var ordered = tasks.Where(t => t.Status == column.Status).ToList();
            // A column whose tasks are the same objects in the same order is left untouched, so
            // its cards, and their checks, are not rebuilt on every file event.
            if (column.Tasks.Count == ordered.Count && column.Tasks.Zip(ordered).All(pair => pair.First.Task == pair.Second))
            {
                continue;
            }

            column.Tasks.Clear();
            foreach (var task in ordered)
            {
                column.Tasks.Add(new AgentTaskItem(
                    task,
                    QuestionOf(task),
                    hasHosting: _app.Hosting is not null,
                    checks: ChecksOf(task),
                    (item, profile) => AssignAsync(item, profile),
                    item => OpenRequested?.Invoke(this, item)));
            }
        }

        Raise(nameof(TaskCount));
        // Not awaited; AutoAssignAsync guards itself with _autoRunning, so repeated refreshes
        // cannot start overlapping rounds.
        AutoAssignAsync();
    }

    /// <summary>
    /// Reads the pull-request state of every tracked task that has a pull request from the hosting plugin.
    /// <para>
    /// <i>Every</i> such task is checked, not only the ones in review: the whole board is on screen, and a task
    /// moving is itself news.
    /// </para>
    /// </summary>
    public async Task RefreshChecksAsync()
    {
        if (!_isVisible || _checksRunning || _app.Hosting is not { } hosting)
        {
            return;
        }

        // Snapshot of the repository counter; Attach increments it, so any mismatch later means
        // this loop's answers belong to a repository no longer shown.
        var generation = _repositoryGeneration;
        // Materialised before the first await so later column rebuilds cannot change the list
        // while it is walked.
        var references = Columns.SelectMany(c => c.Tasks)
            .Where(t => t.PullRequestNumber is not null)
            .Select(t => (id: t.Id, number: t.PullRequestNumber!.Value))
            .ToList();
        if (references.Count == 0)
        {
            return;
        }

        // Set only after the early returns, so an empty board never leaves the flag stuck; the
        // finally clears it on every other path.
        _checksRunning = true;
        try
        {
            foreach (var (id, number) in references)
            {
                // Checked before each fetch as well as after it, so hiding the tab or switching
                // repository stops the remaining requests too.
                if (!_isVisible || generation != _repositoryGeneration)
                {
                    return;
                }

                HostingAnswer<PullRequestStatus> answer;
                try
                {
                    answer = await hosting.GetPullRequestAsync(number, CancellationToken.None);
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    // One failed fetch must not leave every later card on its previous badge for the whole
                    // refresh interval, so keep going — but name the number, so the reason stays findable.
                    LogChecksUnread(number, exception.Message);
                    continue;
                }

                // The repository may have switched while the fetch ran; the answer then belongs elsewhere.
                if (!_isVisible || generation != _repositoryGeneration)
                {
                    return;
                }

                if (answer.Value is not { } status)
                {
                    // Silent here would show the previous badge with no clue as to why.
                    LogChecksUnread(number, answer.Error ?? string.Empty);
                    continue;
                }

                // Stored by task id as well as pushed to the card, so Refresh, which rebuilds
                // cards from scratch, can reattach the last known status through ChecksOf.
                _checks[id] = status;
                FindItem(id)?.SetChecks(status);
            }
        }
        finally
        {
            _checksRunning = false;
        }
    }

    /// <summary>The CI state last read for each tracked task, by <see cref="AgentTask.Id"/>.</summary>
    private readonly Dictionary<string, PullRequestStatus> _checks = new(StringComparer.Ordinal);

    /// <summary>Manual move between columns.</summary>
    public void MoveTo(AgentTaskItem item, AgentTaskStatus status)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (item.Task.Status == status)
        {
            return;
        }

        // A waiting task has no agent owning it, so the assignee and the branch have to go as well.
        var waiting = status == AgentTaskStatus.Waiting;
        // Keeps the pull request even when the task goes back to waiting, so its number survives a
        // manual move; assignee and branch are cleared only for Waiting.
        Try(() => _board?.SetState(item.Id, status, waiting ? null : item.Task.Assignee, waiting ? null : item.Task.Branch, item.Task.PullRequest));
        Refresh();
    }

    /// <summary>Starts an agent on a task the user picked from its card.</summary>
    public Task AssignAsync(AgentTaskItem item, AgentProfile profile)
    {
        ArgumentNullException.ThrowIfNull(item);
        return AssignByUserAsync(item.Task, profile);
    }

    /// <summary>
    /// Assigns a task the user picked by hand. Unlike automatic assignment, running out of agent slots is
    /// their decision to make — Graft does not override it.
    /// </summary>
    public async Task AssignByUserAsync(AgentTask task, AgentProfile profile)
    {
        ArgumentNullException.ThrowIfNull(task);
        ArgumentNullException.ThrowIfNull(profile);

        // Refresh runs whether or not the start succeeded, since a failed start may still have set
        // Message or changed files.
        var started = await AssignAsync(task, profile);
        Refresh();
        if (started)
        {
            AssignedByUser?.Invoke(this, EventArgs.Empty);
        }
    }

    public event EventHandler? AssignedByUser;

    public void Dispose()
    {
        _watcher?.Dispose();
        _debounce?.Dispose();
        _checksTimer?.Dispose();
    }

    private async Task<bool> AssignAsync(AgentTask task, AgentProfile profile)
    {
        var board = _board;
        if (board is null)
        {
            return false;
        }

        Message = null;
        // A null session means the agent did not start; the task is then left in its current
        // status and only the message changes.
        var session = await _startAgent(task, profile);
        if (session is null)
        {
            Message = Texts.Get("Agents.TaskAssignFailed");
            return false;
        }

        // A running agent owns the status.
        Try(() => board.SetState(task.Id, AgentTaskStatus.InProgress, session.Name, session.Branch, task.PullRequest));
        return true;
    }

    /// <summary>Starts queued tasks while fewer agents run than the allowed number of sessions.</summary>
    private async Task AutoAssignAsync()
    {
        // One round at a time; a second trigger while a round runs returns at once, and the
        // running loop re-reads the board each pass instead.
        if (_autoRunning || !_auto.IsOn || _board is not { } board || AutoProfile is not { } profile)
        {
            return;
        }

        _autoRunning = true;
        try
        {
            while (true)
            {
                // Re-listed every pass because AssignAsync moves the started task to InProgress,
                // which both raises the running count and removes it from the candidates.
                var all = board.List();
                var running = all.Count(t => t.Status == AgentTaskStatus.InProgress);

                var next = all.Where(t => t.Status == AgentTaskStatus.Waiting && !_autoTried.Contains(t.FolderPath))
                    .OrderBy(CreatedAt)
                    .FirstOrDefault();
                // The board comparison stops the loop if a repository switch or folder change
                // replaced _board during the await. Example: MaxSessions 2 with 1 running starts
                // exactly one more task, then the next pass sees 2 and stops.
                if (next is null || running >= _auto.MaxSessions || board != _board)
                {
                    break;
                }

                // Recorded before the attempt, so a failed start is still not retried; keyed by
                // folder path with ordinal comparison.
                _autoTried.Add(next.FolderPath);
                await AssignAsync(next, profile);
            }
        }
        finally
        {
            _autoRunning = false;
        }

        // Rebuilds the columns without re-entering AutoAssignAsync, which would otherwise recurse
        // through Refresh.
        RefreshColumnsOnly();
    }

    // Oldest first = when the task file appeared. Unreadable → last, so a broken file cannot stall the queue.
    private static DateTime CreatedAt(AgentTask task)
    {
        try
        {
            // File creation time; DateTime.MaxValue on failure sorts the task after every readable
            // one.
            return File.GetCreationTimeUtc(task.TaskFilePath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return DateTime.MaxValue;
        }
    }

    private void RefreshColumnsOnly()
    {
        // Saves the previous value instead of assuming false, so a call made during an auto-assign
        // round leaves that round's flag in place.
        var wasRunning = _autoRunning;
        _autoRunning = true; // keeps this Refresh from starting another auto-assign round
        try
        {
            Refresh();
        }
        finally
        {
            _autoRunning = wasRunning;
        }
    }

    /// <summary>A question-state task shows why it stopped — the agent's parked question, from its report.</summary>
    private string? QuestionOf(AgentTask task)
    {
        if (task.Status != AgentTaskStatus.Question || !task.HasReport || _board is null)
        {
            return null;
        }

        // Reads the report as blank-line-separated paragraphs, drops headings (lines beginning
        // with '#'), and keeps the last remaining paragraph flattened onto one line; a report of
        // only headings gives no question.
        var paragraphs = _board.ReadReport(task.Id).ReplaceLineEndings("\n")
            .Split("\n\n", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(p => !p.StartsWith('#')).ToList();
        return paragraphs.Count > 0 ? paragraphs[^1].ReplaceLineEndings(" ") : null;
    }

    private AgentTaskItem? FindItem(string id)
        => Columns.SelectMany(column => column.Tasks).FirstOrDefault(item => item.Id == id);

    /// <summary>
    /// The CI state of the task's pull request. Checks only belong to the pull request the task currently ships,
    /// so a number left over from an earlier attempt is not shown against the new one.
    /// </summary>
    private PullRequestStatus? ChecksOf(AgentTask task)
        => AgentHandInViewModel.ParseNumber(task.PullRequest) is { } pullNumber
           && _checks.TryGetValue(task.Id, out var status) && status.Number == pullNumber
            ? status
            : null;

    private void SaveAuto(AgentAutoAssign auto)
    {
        // Without a repository there is nowhere to persist the setting, so the change is dropped
        // and nothing is raised.
        if (_app.RepositoryPath is not { } repository)
        {
            return;
        }

        _auto = auto;
        Try(() => _folders.SetAutoAssign(repository, auto));
        Raise(nameof(AutoAssign));
        Raise(nameof(AutoProfile));
        Raise(nameof(MaxSessions));
        MoreSessionsCommand.RaiseCanExecuteChanged();
        FewerSessionsCommand.RaiseCanExecuteChanged();

        // Turning auto-assign on, changing the profile or raising the session limit can make room
        // for queued tasks at once.
        AutoAssignAsync();
    }

    private void Setup()
    {
        if (_app.RepositoryPath is not { } repository)
        {
            return;
        }

        Message = null;
        AgentTaskBoard? board = null;
        // Try turns IO and access errors into Message; a null board with Message still unset means
        // Create itself refused the folder.
        Try(() => board = _folders.Create(repository, _newFolderText, _ignoreFolder, Texts.Get("Agents.Instructions")));
        if (board is null)
        {
            // ??= keeps a more specific IO message set by Try.
            Message ??= Texts.Get("Agents.TaskFolderInvalid");
            return;
        }

        Attach();
    }

    private void OpenFolderEditor()
    {
        MoveFolderText = FolderText ?? "docs/tasks";
        MoveFiles = true;
        IsRemoveConfirmOpen = false;
        IsFolderEditorOpen = true;
    }

    /// <summary>Moves (or re-points) the tracked tasks folder, keeping the backlog when asked to.</summary>
    private void ApplyFolder()
    {
        if (_app.RepositoryPath is not { } repository)
        {
            return;
        }

        // The watcher is released before the folder is moved so it does not hold the folder or
        // fire for the move itself; Attach creates a fresh one on whichever folder results.
        _watcher?.Dispose();
        _watcher = null;

        Message = null;
        AgentTaskBoard? board = null;
        Try(() => board = _folders.Move(repository, _moveFolderText, _moveFiles, Texts.Get("Agents.Instructions")));
        if (board is null)
        {
            Message ??= Texts.Get("Agents.TaskFolderMoveFailed");
        }
        else
        {
            IsFolderEditorOpen = false;
        }

        // Runs even on failure, so the view re-reads whatever folder is now tracked rather than
        // keeping a stale board.
        var failure = Message;
        Attach();
        Message = failure ?? Message;
    }

    private void RemoveTracking(bool deleteFiles)
    {
        if (_app.RepositoryPath is not { } repository)
        {
            return;
        }

        // Released first for the same reason as in ApplyFolder; files may be deleted beneath it.
        _watcher?.Dispose();
        _watcher = null;

        var removed = false;
        Try(() => removed = _folders.Remove(repository, deleteFiles));
        IsRemoveConfirmOpen = false;
        if (!removed)
        {
            Message ??= Texts.Get("Agents.TasksRemoveFailed");
        }

        var removeFailure = removed ? null : Message;
        Attach();
        Message = removeFailure ?? Message;
    }

    private void Create()
    {
        var board = _board;
        if (board is null || string.IsNullOrWhiteSpace(_newTitle))
        {
            return;
        }

        Message = null;
        Try(() => board.Create(_newTitle, _newDescription));
        // The composer is cleared and closed even if the write failed; the failure stays visible
        // through Message.
        NewTitle = string.Empty;
        NewDescription = string.Empty;
        IsComposerOpen = false;
        Refresh();
    }

    private void Attach()
    {
        _watcher?.Dispose();
        _watcher = null;
        // Checks belong to the previous repository's tasks and are dropped with it.
        _checks.Clear();

        // A fetch still running for the previous repository compares this generation and drops its answer.
        _repositoryGeneration++;

        _board = _app.RepositoryPath is { } repository ? _folders.BoardOf(repository) : null;
        _auto = _app.RepositoryPath is { } repo ? _folders.AutoAssignOf(repo) : AgentAutoAssign.Off;
        // Clears a profile chosen but not yet saved, so the getter falls back to the new
        // repository's saved profile, then the first executor.
        _autoProfile = null;
        Message = null;
        IsComposerOpen = false;
        IsRemoveConfirmOpen = false;

        if (_board is { } board)
        {
            Watch(board.Folder);
        }

        foreach (var property in new[] { nameof(HasRepository), nameof(NoRepository), nameof(HasBoard), nameof(NeedsSetup), nameof(FolderText), nameof(FolderPath), nameof(IsIgnored), nameof(AutoAssign), nameof(AutoProfile), nameof(MaxSessions) })
        {
            Raise(property);
        }

        SetupCommand.RaiseCanExecuteChanged();
        Refresh();
    }

    private void Watch(string folder)
    {
        try
        {
            _watcher = new FileSystemWatcher(folder) { IncludeSubdirectories = true, NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite };
            // Edits to backlog.md are ignored, so changes to it alone never trigger a refresh.
            FileSystemEventHandler changed = (_, e) =>
            {
                if (!string.Equals(e.Name, "backlog.md", StringComparison.OrdinalIgnoreCase))
                {
                    // Debounced: each event pushes the single shot 400 ms further out, so a burst
                    // of writes yields one Refresh after the burst ends.
                    _debounce ??= new Timer(_ => Post(Refresh));
                    _debounce.Change(TimeSpan.FromMilliseconds(400), Timeout.InfiniteTimeSpan);
                }
            };

            _watcher.Changed += changed;
            _watcher.Created += changed;
            _watcher.Deleted += changed;
            // Renamed has its own delegate type; the lambda adapts it, and RenamedEventArgs still
            // carries the new Name to filter on.
            _watcher.Renamed += (sender, e) => changed(sender, e);
            _watcher.EnableRaisingEvents = true;
        }
        catch (Exception exception) when (exception is IOException or ArgumentException or UnauthorizedAccessException)
        {
            // A folder Graft cannot watch still works; it is just re-read on every repository change.
        }
    }

    private void Post(Action action)
    {
        if (_context is not null)
        {
            // Post, not Send: the callback never blocks the timer or watcher thread while waiting
            // on the captured context.
            _context.Post(_ => action(), null);
        }
        else
        {
            action();
        }
    }

    /// <summary>
    /// Only IO and access errors are caught and shown as the message; any other exception
    /// propagates to the caller.
    /// </summary>
    private void Try(Action action)
    {
        try
        {
            action();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Message = exception.Message;
        }
    }

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? property = null)
    {
        // Setting an equal value raises nothing, which also lets Message report whether it
        // actually changed.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        Raise(property);
        return true;
    }

    private void Raise(string? property) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));

    [SuppressMessage("SonarQube", "S2629", Justification = "Message templates are not interpolated strings; interpolation breaks structured logging.")]
    [LoggerMessage(EventId = 9130, EventName = "Agents.ChecksUnread", Level = LogLevel.Warning, Message = "The CI state of pull request {Number} was not read: {Reason}")]
    private partial void LogChecksUnread(long number, string reason);
}
