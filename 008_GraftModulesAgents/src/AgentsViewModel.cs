/*
 * Manages the agent sessions panel for the repository the app has open. Session items are cached
 * by session id, and the visible list is rebuilt from the workspace each time the repository
 * changes. Create and remove go through the workspace and then update the list. After each list
 * change, RaiseList re-announces every derived property. A nested task board view model is wired
 * in both ways: it starts agents through StartOnTaskAsync, and task-count changes flow back into
 * each session's task title.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using Graft.Core.Git;
using Graft.Modules.Agents.Tasks;
using Graft.Sdk;
using Microsoft.Extensions.Logging;

namespace Graft.Modules.Agents;

public sealed class AgentsViewModel : INotifyPropertyChanged
{
    private readonly IGraftApp _app;
    private readonly AgentWorkspace _workspace;
    /// <summary>
    /// Cache of session items keyed by session id, compared ordinally. Entries leave it only on a
    /// successful remove, so items from a repository that was switched away from survive and are
    /// reused when it returns.
    /// </summary>
    private readonly Dictionary<string, AgentSessionItem> _known = new(StringComparer.Ordinal);
    private AgentSessionItem? _selected;
    private string? _message;
    private bool _isBusy;
    private bool _isTasksTab;

    public ObservableCollection<AgentSessionItem> Sessions { get; } = new();

    public AgentsViewModel(IGraftApp app, AgentWorkspace workspace, AgentTaskFolders taskFolders, ILoggerFactory? loggers = null)
    {
        ArgumentNullException.ThrowIfNull(app);
        ArgumentNullException.ThrowIfNull(workspace);
        ArgumentNullException.ThrowIfNull(taskFolders);
        AgentsTexts.EnsureRegistered();
        _app = app;
        _workspace = workspace;
        // The task board gets StartOnTaskAsync as its way to launch an agent on a task.
        Tasks = new AgentTasksViewModel(app, taskFolders, StartOnTaskAsync, loggers?.CreateLogger<AgentTasksViewModel>());
        // When the user assigns a task by hand, the panel flips back to the sessions tab so the
        // started agent is visible.
        Tasks.AssignedByUser += (_, _) => IsTasksTab = false;
        Tasks.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AgentTasksViewModel.TaskCount))
            {
                Raise(nameof(TaskCount));
                Raise(nameof(HasTasks));
                // A change in task count can change which task each session is working on, so
                // session titles are recomputed here as well.
                UpdateSessionTasks();
            }
        };
        ShowSessionsCommand = new AgentCommand(() => IsTasksTab = false);
        ShowTasksCommand = new AgentCommand(() => IsTasksTab = true);
        // A parameter that is not an AgentProfile becomes null, and CreateAsync then returns
        // without doing anything. Can-execute is re-queried from the IsBusy setter and from
        // Reload.
        CreateCommand = new AgentCommand(parameter => CreateAsync(parameter as AgentProfile), () => HasRepository && !_isBusy);
        app.RepositoryChanged += (_, _) => Reload();
        Reload();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public AgentTasksViewModel Tasks { get; }

    public AgentsStrings Strings => AgentsStrings.Instance;

    public bool IsTasksTab
    {
        get => _isTasksTab;
        set
        {
            if (_isTasksTab == value)
            {
                return;
            }

            _isTasksTab = value;
            Raise(nameof(IsTasksTab));
            Raise(nameof(IsSessionsTab));
            // Only switching to the tasks tab refreshes the board; switching away does nothing
            // extra.
            if (value)
            {
                Tasks.Refresh();
            }
        }
    }

    public bool IsSessionsTab => !_isTasksTab;

    public int SessionCount => Sessions.Count;

    public int TaskCount => Tasks.TaskCount;

    public bool HasTasks => TaskCount > 0;

    public string SessionsSummary
    {
        get
        {
            // Running sessions are counted against all the rest, so three sessions with one
            // running format the summary with 1 and 2.
            int running = Sessions.Count(s => s.IsRunning);
            return Graft.Core.Text.Texts.Format("Agents.Summary", running, Sessions.Count - running);
        }
    }

    public AgentTaskEditorViewModel? CreateEditor(AgentTaskItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        AgentTaskBoard? board = Tasks.Board;
        // Returns null while no board is loaded. The hand-in view model reads the task through the
        // board by id each time, falling back to the item's own copy if the board no longer has
        // it.
        return board is null ? null : new AgentTaskEditorViewModel(board, item.Task, Tasks.AssignByUserAsync, TellAgent, new AgentHandInViewModel(board, () => board.Find(item.Task.Id) ?? item.Task, _app.Hosting, WorkTreeOf, RemoveSessionOfAsync));
    }

    private bool TellAgent(AgentTask task, string text)
    {
        // The session is matched by its name against the task's assignee. With no match, or a
        // failed send, the result is false, but the board is refreshed either way.
        AgentSessionItem? session = _known.Values.FirstOrDefault(s => string.Equals(s.Name, task.Assignee, StringComparison.Ordinal));
        bool delivered = session?.SendInput(text) ?? false;
        Tasks.Refresh();
        return delivered;
    }

    /// <summary>
    /// With duplicate names, the first session the cache enumerates wins.
    /// </summary>
    private AgentSessionItem? SessionOf(AgentTask task) =>
        _known.Values.FirstOrDefault(s => string.Equals(s.Name, task.Assignee, StringComparison.Ordinal));

    private string? WorkTreeOf(AgentTask task)
    {
        AgentSessionItem? session = SessionOf(task);
        // A worktree is reported only while its directory still exists on disk, so a stale path
        // yields null.
        return session is not null && Directory.Exists(session.WorktreePath) ? session.WorktreePath : null;
    }

    private async Task<bool> RemoveSessionOfAsync(AgentTask task)
    {
        AgentSessionItem? session = SessionOf(task);
        // A task with no matching session counts as removed. Removal here never forces, so local
        // changes block it.
        bool removed = session is null || await RemoveAsync(session, false);
        Tasks.Refresh();
        return removed;
    }

    private void UpdateSessionTasks()
    {
        // Tasks in NeedsReview no longer count as being worked on. Each session's title is set to
        // the first remaining task assigned to it, or cleared to null.
        List<AgentTaskItem> running = Tasks.Columns.SelectMany(c => c.Tasks).Where(t => t.Task.Status != AgentTaskStatus.NeedsReview).ToList();
        foreach (AgentSessionItem session in _known.Values)
        {
            session.TaskTitle = running.FirstOrDefault(t => string.Equals(t.Assignee, session.Name, StringComparison.Ordinal))?.Title;
        }
    }

    public AgentCommand ShowSessionsCommand { get; }

    public AgentCommand ShowTasksCommand { get; }

    public IReadOnlyList<AgentProfile> Profiles => AgentProfiles.ForMenu();

    public void RefreshProfiles()
    {
        // Installation state is re-read first, so the Profiles menu list reflects agents installed
        // since the last look.
        AgentInstallation.Refresh();
        Raise(nameof(Profiles));
    }

    public bool HasRepository => _app.RepositoryPath is not null;

    public bool HasSessions => Sessions.Count > 0;

    public string EmptyText => Graft.Core.Text.Texts.Get(HasRepository ? "Agents.Empty" : "Agents.NoRepository");

    public bool IsEmpty => Sessions.Count == 0;

    public string Title => Graft.Core.Text.Texts.Get("Agents.Title");

    public string NewText => Graft.Core.Text.Texts.Get("Agents.New");

    public string NewTip => Graft.Core.Text.Texts.Get("Agents.NewTip");

    public string PickText => Graft.Core.Text.Texts.Get("Agents.Pick");

    public string StartText => Graft.Core.Text.Texts.Get("Agents.Start");

    public string ContinueText => Graft.Core.Text.Texts.Get("Agents.Continue");

    public string ContinueTip => Graft.Core.Text.Texts.Get("Agents.ContinueTip");

    public string StopText => Graft.Core.Text.Texts.Get("Agents.Stop");

    public string StopTip => Graft.Core.Text.Texts.Get("Agents.StopTip");

    public string RemoveText => Graft.Core.Text.Texts.Get("Agents.Remove");

    public string RemoveTip => Graft.Core.Text.Texts.Get("Agents.RemoveTip");

    public string CancelText => Graft.Core.Text.Texts.Get("Agents.Cancel");

    public string BusyText => Graft.Core.Text.Texts.Get("Agents.Creating");

    public AgentSessionItem? Selected
    {
        get => _selected;
        set
        {
            if (!ReferenceEquals(_selected, value))
            {
                _selected = value;
                Raise(nameof(Selected));
                Raise(nameof(HasSelection));
                Raise(nameof(NothingSelected));
            }
        }
    }

    public bool HasSelection => _selected is not null;

    /// <summary>
    /// True only when there are sessions to pick from and none is picked; an empty list shows the
    /// empty text instead.
    /// </summary>
    public bool NothingSelected => _selected is null && Sessions.Count > 0;

    public string? Message
    {
        get => _message;
        private set
        {
            if (_message != value)
            {
                _message = value;
                Raise(nameof(Message));
                Raise(nameof(HasMessage));
            }
        }
    }

    public bool HasMessage => _message is not null;

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (_isBusy != value)
            {
                _isBusy = value;
                Raise(nameof(IsBusy));
                // Busy state gates CreateCommand, so the command's enabled state is re-evaluated
                // on every change.
                CreateCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public AgentCommand CreateCommand { get; }

    public Task CreateAsync(AgentProfile? profile) => CreateAsync(profile, null);

    private async Task<AgentSession?> StartOnTaskAsync(AgentTask task, AgentProfile profile)
    {
        // The first prompt points the agent at the instructions and the task file.
        string instructions = Path.Combine(Path.GetDirectoryName(task.FolderPath) ?? string.Empty, "instructions.md");
        // The prompt is a function of the branch because the branch name exists only after the
        // workspace has created the session.
        return await CreateAsync(profile, branch => Graft.Core.Text.Texts.Format("Agents.TaskPrompt", instructions, task.TaskFilePath, branch));
    }

    private async Task<AgentSession?> CreateAsync(AgentProfile? profile, Func<string, string>? prompt)
    {
        // No profile, no repository, or a creation already running all return null without setting
        // a message. The busy check keeps creations from overlapping.
        if (profile is null || _app.RepositoryPath is not { } repository || _isBusy)
        {
            return null;
        }

        IsBusy = true;
        Message = null;
        try
        {
            (AgentSession? created, string failure) = await _workspace.CreateAsync(repository, profile, CancellationToken.None);
            if (created is null)
            {
                Message = Graft.Core.Text.Texts.Format("Agents.CreateFailed", failure);
                return null;
            }

            // The repository may have changed while the worktree was being made; the new session is on
            // disk either way and turns up the next time that repository is chosen.
            if (string.Equals(_app.RepositoryPath, repository, StringComparison.Ordinal))
            {
                AgentSessionItem item = Item(created);
                Sessions.Add(item);
                RaiseList();
                Selected = item;
                // A plain create passes no prompt, so the agent starts with null input.
                item.RequestStart(prompt?.Invoke(created.Branch));
            }

            return created;
        }
        finally
        {
            // Busy is cleared even when the workspace call throws, otherwise CreateCommand would
            // stay disabled.
            IsBusy = false;
        }
    }

    private async Task<bool> RemoveAsync(AgentSessionItem item, bool force)
    {
        Message = null;
        // The agent is stopped before anything touches its folder.
        item.RequestStop();
        // Anything still holding the folder is released before the removal.
        if (item.Holders.Count > 0)
        {
            IReadOnlyList<AgentFolderHolders.Holder> holders = item.Holders;
            // Holders are cleared on the item before the slow release runs on the thread pool, so
            // the item stops listing them immediately.
            item.Holders = Array.Empty<AgentFolderHolders.Holder>();
            await Task.Run(() => AgentFolderHolders.End(holders));
        }

        GitOperationResult result;
        try
        {
            // The repository window over the folder closes before the folder goes.
            await _app.CloseRepositoryAsync(item.WorktreePath);
            result = await _workspace.RemoveAsync(item.Session, force, CancellationToken.None);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            Message = Graft.Core.Text.Texts.Format("Agents.RemoveFailed", exception.Message);
            return false;
        }

        if (result.Status == GitOperationStatus.BlockedByLocalChanges && !force)
        {
            // An unforced removal blocked by local changes only flags the item, so the user can
            // confirm a forced removal.
            item.RemoveNeedsForce = true;
            return false;
        }

        if (!result.Succeeded)
        {
            // For any other failure, the folder is checked again for processes holding it. If
            // there are any, they are shown through the remove confirmation instead of an error.
            IReadOnlyList<AgentFolderHolders.Holder> stillHolding = Directory.Exists(item.WorktreePath)
                ? await Task.Run(() => AgentFolderHolders.Find(item.WorktreePath))
                : Array.Empty<AgentFolderHolders.Holder>();
            if (stillHolding.Count > 0)
            {
                item.Holders = stillHolding;
                item.IsRemoveConfirmOpen = true;
                return false;
            }

            // With nothing holding the folder, the pending remove prompt is closed and the error
            // shown, using the status name when the result carries no message.
            item.CancelRemoveCommand.Execute(null);
            Message = Graft.Core.Text.Texts.Format("Agents.RemoveFailed", result.Message ?? result.Status.ToString());
            return false;
        }

        _known.Remove(item.Session.Id);
        Sessions.Remove(item);
        if (ReferenceEquals(Selected, item))
        {
            // If the removed item was selected, selection moves to the first remaining session, or
            // to null when the list is empty.
            Selected = Sessions.FirstOrDefault();
        }

        RaiseList();
        return true;
    }

    private void Reload()
    {
        string? repository = _app.RepositoryPath;
        IReadOnlyList<AgentSession> sessions = repository is null
            ? Array.Empty<AgentSession>()
            : _workspace.SessionsOf(repository);

        // Items are reused from _known, so a session that stayed keeps its live agent console.
        Sessions.Clear();
        foreach (AgentSession session in sessions)
        {
            Sessions.Add(Item(session));
        }

        // Every reload resets the selection to the first session and clears any leftover message.
        Selected = Sessions.FirstOrDefault();
        Message = null;
        Raise(nameof(HasRepository));
        CreateCommand.RaiseCanExecuteChanged();
        RaiseList();
    }

    private AgentSessionItem Item(AgentSession session)
    {
        if (!_known.TryGetValue(session.Id, out AgentSessionItem? item))
        {
            // Because items are cached, the IsRunning handler is attached only once per session,
            // however many reloads reuse the item.
            item = new AgentSessionItem(session, (target, force) => RemoveAsync(target, force));
            item.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(AgentSessionItem.IsRunning))
                {
                    Raise(nameof(SessionsSummary));
                }
            };
            _known.Add(session.Id, item);
        }

        return item;
    }

    private void RaiseList()
    {
        // Task titles are recomputed first, since a session added or removed changes which
        // sessions match assignees.
        UpdateSessionTasks();
        Raise(nameof(SessionCount));
        Raise(nameof(SessionsSummary));
        Raise(nameof(HasSessions));
        Raise(nameof(IsEmpty));
        Raise(nameof(EmptyText));
        Raise(nameof(NothingSelected));
    }

    private void Raise(string property) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
}
