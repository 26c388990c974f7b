using System.ComponentModel;
using Graft.Core.Text;

namespace Graft.Modules.Agents.Tasks;

// The editor window's whole state: title, description and state are edited here and land on disk
// with Save.
public sealed class AgentTaskEditorViewModel : INotifyPropertyChanged
{
    private readonly AgentTaskBoard _board;
    private readonly Func<AgentTask, AgentProfile, Task> _assign;
    private readonly Func<AgentTask, string, bool> _tellAgent;
    private AgentTask _task;
    private string _title, _description;
    private AgentTaskStatus _status;
    private string _assignee, _branch, _pullRequest;
    private string _answer = string.Empty;
    private string _report;
    private string? _message;
    private bool _isDeleteConfirmOpen;
    private bool _isDirty;

    public AgentTaskEditorViewModel(AgentTaskBoard board, AgentTask task,
        Func<AgentTask, AgentProfile, Task> assign, Func<AgentTask, string, bool> tellAgent,
        AgentHandInViewModel handIn)
    {
        // handIn is checked first because its events are wired inside this constructor.
        ArgumentNullException.ThrowIfNull(handIn);
        ArgumentNullException.ThrowIfNull(board);
        ArgumentNullException.ThrowIfNull(task);
        ArgumentNullException.ThrowIfNull(assign);
        ArgumentNullException.ThrowIfNull(tellAgent);
        // Texts are looked up while the fields are initialised below, so the strings must be
        // registered before any of that runs.
        AgentsTexts.EnsureRegistered();
        _board = board;
        _assign = assign;
        _tellAgent = tellAgent;
        _task = task;
        _title = task.Title;
        // The editor holds only the description part of the body; Save rebuilds the file around
        // it, so the frontmatter is not edited as text here.
        _description = AgentTaskFile.Description(task.Body);
        _status = task.Status;
        _assignee = task.Assignee ?? string.Empty;
        _branch = task.Branch ?? string.Empty;
        _pullRequest = task.PullRequest ?? string.Empty;
        _report = board.ReadReport(task.Id);
        Statuses = [.. Enum.GetValues<AgentTaskStatus>().Select(s => new AgentTaskStatusOption(s))];
        // Save's return value is dropped here; failures show up through Message instead.
        SaveCommand = new AgentCommand(() => Save(), () => _title.Trim().Length > 0);
        SendAnswerCommand = new AgentCommand(SendAnswer, () => CanAnswer && _answer.Trim().Length > 0);

        HandIn = handIn;
        // The window owns the other copy of the task: if hand-in put it through, the fields go with
        // it, marking it dirty would throw the hand-in state away on close.
        handIn.TaskChanged += (_, changed) => Take(changed);
        // Hand-in accepting the task ends this editor, the same way assigning or deleting does.
        handIn.Accepted += (_, _) => CloseRequested?.Invoke(this, EventArgs.Empty);

        BackToWaitingCommand = new AgentCommand(BackToWaiting, () => _status is not AgentTaskStatus.Waiting);
        // The Task is discarded, so an exception from _assign is not observed here and the window
        // stays open.
        AssignCommand = new AgentCommand(parameter => _ = AssignAsync(parameter as AgentProfile), () => _status == AgentTaskStatus.Waiting);
        AskDeleteCommand = new AgentCommand(() => IsDeleteConfirmOpen = true);
        CancelDeleteCommand = new AgentCommand(() => IsDeleteConfirmOpen = false);
        ConfirmDeleteCommand = new AgentCommand(Delete);
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler? CloseRequested;

    public AgentsStrings Strings => AgentsStrings.Instance;

    // The project's agents, for the assign buttons of the "Waiting" status.
    public IReadOnlyList<AgentProfile> Executors => AgentTaskItem.Executors;

    public string Id => _task.Id;

    public AgentHandInViewModel HandIn { get; }

    public string WindowTitle => Texts.Get("Agents.TaskWindow") + " · " + _task.Id;

    public IReadOnlyList<AgentTaskStatusOption> Statuses { get; }

    public string Title
    {
        get => _title;
        set => Edit(ref _title, value ?? string.Empty);
    }

    public string Description
    {
        get => _description;
        set => Edit(ref _description, value ?? string.Empty);
    }

    // One combo of all statuses: the payload is the status itself, no index mapping to drift.
    public AgentTaskStatusOption SelectedStatus
    {
        // This relies on Statuses holding every enum value; a status outside the enum makes First
        // throw.
        get => Statuses.First(s => s.Status == _status);
        set
        {
            // Null from the combo, such as while its items are being reset, is ignored so the
            // status is never cleared.
            if (value is not null
                && Edit(ref _status, value.Status))
            { RaiseStatus(); }
        }
    }

    public string StatusKey => _status.ToString();

    public string Assignee
    {
        get => _assignee;
        set => Edit(ref _assignee, value ?? string.Empty);
    }

    public string Branch
    {
        get => _branch;
        set => Edit(ref _branch, value ?? string.Empty);
    }

    public string PullRequest
    {
        get => _pullRequest;
        set => Edit(ref _pullRequest, value ?? string.Empty);
    }

    public string Report => _report;
    public bool HasReport => _report.Length > 0;
    public bool NoReport => _report.Length == 0;
    public bool IsQuestion => _status is AgentTaskStatus.Question;
    public bool CanAssign => _status is AgentTaskStatus.Waiting;
    public bool CanAnswer => _status is AgentTaskStatus.Question or AgentTaskStatus.NeedsReview;

    // Same mailbox, two intentions: a question gets an answer, feedback gets a remark. The text
    // lands in report.md under a heading saying which it is.
    public string AnswerLabel => Texts.Get(_status == AgentTaskStatus.NeedsReview ? "Agents.YourRemark" : "Agents.YourAnswer");

    public string AnswerButtonText => Texts.Get(_status == AgentTaskStatus.NeedsReview ? "Agents.SendRemark" : "Agents.SendAnswer");

    public string Answer
    {
        get => _answer;
        // The answer box is not part of the task file, so typing uses Set rather than Edit and
        // never marks the editor dirty.
        set { if (Set(ref _answer, value ?? string.Empty)) SendAnswerCommand.RaiseCanExecuteChanged(); }
    }

    public string? Message
    {
        get => _message;
        private set { if (Set(ref _message, value)) Raise(nameof(HasMessage)); }
    }

    public bool HasMessage => _message is not null;

    public bool IsDirty
    {
        get => _isDirty;
        private set => Set(ref _isDirty, value);
    }

    public bool IsDeleteConfirmOpen
    {
        get => _isDeleteConfirmOpen;
        set => Set(ref _isDeleteConfirmOpen, value);
    }

    public string DeleteQuestion => Texts.Format("Agents.TaskDeleteConfirm", _task.Title);

    public AgentCommand SaveCommand { get; }
    public AgentCommand SendAnswerCommand { get; }
    public AgentCommand BackToWaitingCommand { get; }
    public AgentCommand AssignCommand { get; }
    public AgentCommand AskDeleteCommand { get; }
    public AgentCommand CancelDeleteCommand { get; }
    public AgentCommand ConfirmDeleteCommand { get; }

    // Returns whether the task made it to disk: a failed save keeps the editor open, dirty, with
    // its words, instead of throwing the human's work away.
    public bool Save()
    {
        Message = null;
        try
        {
            var saved = _board.Save(_task.Id, _title, _description, _status,
                NullIfBlank(_assignee), NullIfBlank(_branch), NullIfBlank(_pullRequest));
            // Null means the folder or task.md vanished, for example deleted by an Agent or
            // another window; the edits stay in the fields.
            if (saved is null)
            {
                Message = Texts.Get("Agents.TaskGone");
                return false;
            }
            _task = saved;
            IsDirty = false;
            // Hand-in is told after _task is replaced so it picks up the saved copy.
            HandIn.TaskUpdated();
            Message = Texts.Get("Agents.TaskSaved");
            Raise(nameof(WindowTitle));
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        { Message = exception.Message; return false; }
    }

    // Answering puts the task back to work: the human's reply goes into report.md under a heading,
    // and the Agent is then nudged to read it and go on.
    private void SendAnswer()
    {
        // Unsaved edits go first, because Answer rewrites task.md from disk and would drop them
        // otherwise.
        if (_isDirty && !Save()) return;    // Save names the failure, this only skips the nudge
        try
        {
            var heading = Texts.Get(_status == AgentTaskStatus.NeedsReview ? "Agents.RemarkHeading" : "Agents.AnswerHeading");
            var answered = _board.Answer(_task.Id, heading, _answer);
            if (answered is null)
            {
                Message = Texts.Get("Agents.TaskGone");
                return;
            }
            _task = answered;
            // Answer moves the task to InProgress; the field is set directly so the change does
            // not count as an edit.
            _status = answered.Status;
            _report = _board.ReadReport(_task.Id);
            Answer = string.Empty;
            RaiseStatus();
            Raise(nameof(Report));
            Raise(nameof(HasReport));
            Raise(nameof(NoReport));
            Raise(nameof(SelectedStatus));
            HandIn.TaskUpdated();
            // The prompt carries the report's full path because the Agent's working directory is
            // not Graft's; a false return only means the answer was stored without a nudge.
            var nudged = _tellAgent(answered, Texts.Format("Agents.AnswerPrompt", answered.ReportFilePath));
            Message = Texts.Get(nudged ? "Agents.AnswerSentToAgent" : "Agents.AnswerSaved");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        { Message = exception.Message; }
    }

    private void BackToWaiting()
    {
        // Fields are set directly and saved at once, so the reset is never left as a pending edit;
        // the pull request is kept.
        _status = AgentTaskStatus.Waiting;
        _assignee = string.Empty;
        _branch = string.Empty;
        foreach (var property in new[] { nameof(SelectedStatus), nameof(Assignee), nameof(Branch) })
            Raise(property);
        RaiseStatus();
        // If this save fails the fields stay reset but IsDirty is unchanged, and Message shows the
        // error.
        Save();
    }

    // The task must be on disk before its executor reads it: a save failure keeps the window open,
    // the human sees why, nothing starts.
    private async Task AssignAsync(AgentProfile? profile)
    {
        if (profile is null || (_isDirty && !Save())) return;
        // _task is passed after the save above, so the executor gets the state now on disk.
        await _assign(_task, profile);
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    private void Delete()
    {
        try
        {
            // A task already gone returns false here and the window still closes.
            _board.Delete(_task.Id);
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The confirmation is closed so the error message is not hidden behind it.
            IsDeleteConfirmOpen = false;
            Message = exception.Message;
        }
    }

    // The window's copy follows wherever hand-in put the task, so "save" afterwards writes the
    // state the human now sees.
    private void Take(AgentTask changed)
    {
        // Only status and pull request are taken over; title, description and the other fields
        // keep the human's unsaved edits, and IsDirty is left as it was.
        _task = changed;
        _status = changed.Status;
        _pullRequest = changed.PullRequest ?? string.Empty;
        Raise(nameof(SelectedStatus));
        Raise(nameof(PullRequest));
        RaiseStatus();
    }

    // Everything the state decides, raised in one place so the answer box can't keep a stale label.
    private void RaiseStatus()
    {
        Raise(nameof(StatusKey));
        Raise(nameof(IsQuestion));
        Raise(nameof(CanAssign));
        Raise(nameof(CanAnswer));
        Raise(nameof(AnswerLabel));
        Raise(nameof(AnswerButtonText));
        SendAnswerCommand.RaiseCanExecuteChanged();
        BackToWaitingCommand.RaiseCanExecuteChanged();
        AssignCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Blank fields become null so the file's header loses the key instead of storing whitespace.
    /// </summary>
    private static string? NullIfBlank(string text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    private bool Edit<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? property = null)
    {
        // Setting a field to its current value must not mark the editor dirty or clear a message.
        if (!Set(ref field, value, property)) return false;
        IsDirty = true;
        Message = null;
        SaveCommand.RaiseCanExecuteChanged();
        return true;
    }

    private bool Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? property = null)
    {
        // Value equality suppresses redundant notifications, which Edit relies on to tell real
        // changes apart.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(property!);
        return true;
    }

    private void Raise(string property) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
}
