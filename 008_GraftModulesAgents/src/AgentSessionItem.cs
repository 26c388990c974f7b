using System.ComponentModel;

using Graft.Core.Text;
using Graft.Sdk.Ui;

namespace Graft.Modules.Agents;

/// <summary>A session shown as a tile. Running state and terminal wiring are forwarded to the host,
/// which owns the process and the terminal control on screen.</summary>
/// <remarks>Strings shown on the tile — action labels, status lines — live in
/// <see cref="Texts" />.</remarks>
public sealed class AgentSessionItem : INotifyPropertyChanged
{
    private bool _isRunning;
    private bool _isStarting;
    private bool _hasStarted;
    private bool _isRemoveConfirmOpen;
    private bool _removeNeedsForce;
    private string? _taskTitle;
    private AgentStartRequest? _pendingStart;
    private IReadOnlyList<AgentFolderHolders.Holder> _holders = [];

    /// <summary>Creates a tile for an existing session.</summary>
    /// <param name="remove">Asks to remove the worktree and branch; the flag is <c>force</c> after answering yes.</param>
    public AgentSessionItem(AgentSession session, Action<AgentSessionItem, bool> remove)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(remove);

        Session = session;
        // The profile is looked up once, so the tile keeps showing the profile found when it was
        // created.
        Profile = AgentProfiles.Find(session.ProfileId);

        // Start is blocked only while running, not while starting; IsStarting does not refresh any
        // command's CanExecute.
        StartCommand = new AgentCommand(() => Start(new AgentStartRequest(Resume: false)), canExecute: () => !_isRunning);
        ContinueCommand = new AgentCommand(() => Start(new AgentStartRequest(Resume: true)),
            canExecute: () => !_isRunning && Profile.ResumeCommand is not null);
        StopCommand = new AgentCommand(() => StopRequested?.Invoke(this, EventArgs.Empty), canExecute: () => _isRunning);
        // This only opens the confirmation; no removal happens until ConfirmRemoveCommand runs.
        AskRemoveCommand = new AgentCommand(() => IsRemoveConfirmOpen = true);
        CancelRemoveCommand = new AgentCommand(() =>
        {
            // Resetting force and holders before closing means the next confirmation opens with
            // the plain question, not text left over from a failed removal.
            RemoveNeedsForce = false;
            Holders = [];
            IsRemoveConfirmOpen = false;
        });
        // The force flag is read when the user clicks, so a flag the host set after the
        // confirmation opened goes out with this removal.
        ConfirmRemoveCommand = new AgentCommand(() => remove(this, _removeNeedsForce));
    }

    /// <inheritdoc />
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Raised when the user starts, or continues where the agent left off.</summary>
    public event EventHandler<AgentStartRequest>? StartRequested;

    /// <summary>Raised when the user stops the agent.</summary>
    public event EventHandler? StopRequested;

    /// <summary>The session being shown.</summary>
    public AgentSession Session { get; }

    /// <summary>The agent kind.</summary>
    public AgentProfile Profile { get; }

    /// <summary>The name shown on the tile.</summary>
    public string Name => Session.Name;

    /// <summary>The profile id, shown as the agent's badge.</summary>
    public string ProfileId => Profile.Id;

    /// <summary>One letter standing in for the agent.</summary>
    public string Monogram => Profile.Name.Length > 0 ? Profile.Name[..1].ToUpperInvariant() : "?";

    /// <summary>Raised when the user sends the agent something typed: a task, or an answer asked for.</summary>
    public event EventHandler<string>? InputRequested;

    /// <summary>The agent's own name, shown beside the tile's name.</summary>
    public string ProfileName => Profile.Name;

    /// <summary>The typed task, or nothing until one is given.</summary>
    public string? TaskTitle
    {
        get => _taskTitle;
        set
        {
            if (_taskTitle != value)
            {
                _taskTitle = value;
                Raise(nameof(TaskTitle));
                // HasTask is derived from the title, so it is raised together with it; an empty
                // title still counts as a task, since only null means none.
                Raise(nameof(HasTask));
            }
        }
    }

    /// <summary>Whether a task has been given at all — decides whether the tile shows one.</summary>
    public bool HasTask => _taskTitle != null;

    /// <summary>The branch, localized.</summary>
    public string BranchText => Texts.Format("Agents.Branch", Session.Branch);

    /// <summary>The worktree directory; also the working directory of the agent and the terminal.</summary>
    public string WorktreePath => Session.WorktreePath;

    /// <summary>Whether the agent's CLI can continue its own last session here.</summary>
    public bool CanContinue => Profile.ResumeCommand is not null;

    /// <summary>Whether the agent process is currently running.</summary>
    public bool IsRunning
    {
        get => _isRunning;
        set
        {
            if (_isRunning != value)
            {
                _isRunning = value;
                Raise(nameof(IsRunning));
                Raise(nameof(IsStopped));
                // StateText depends on both IsRunning and IsStarting, so both setters raise it.
                Raise(nameof(StateText));
                // Commands read the running flag through their canExecute delegates, so each one
                // is told to re-query after it changes.
                StartCommand.RaiseCanExecuteChanged();
                ContinueCommand.RaiseCanExecuteChanged();
                StopCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>The inverse of <see cref="IsRunning" />, for binding which action is offered.</summary>
    public bool IsStopped => !_isRunning;

    /// <summary>Whether the agent is between clicked and started — so the tile may show "starting".</summary>
    public bool IsStarting
    {
        get => _isStarting;
        set
        {
            if (_isStarting != value)
            {
                _isStarting = value;
                Raise(nameof(IsStarting));
                Raise(nameof(StateText));
            }
        }
    }

    /// <summary>Whether the agent has ever been started on this tile.</summary>
    public bool HasStarted
    {
        get => _hasStarted;
        set
        {
            if (_hasStarted != value)
            {
                _hasStarted = value;
                Raise(nameof(HasStarted));
                Raise(nameof(NeverStarted));
            }
        }
    }

    /// <summary>Whether the agent has never run — the inverse of <see cref="HasStarted" />.</summary>
    public bool NeverStarted => !_hasStarted;

    /// <summary>The message shown while the agent is being started — profile name filled in.</summary>
    public string StartingText => Texts.Format("Agents.StartingAgent", Profile.Name);

    /// <summary>A short readable state: <c>Starting</c>, <c>Running</c> or <c>Stopped</c>.</summary>
    public string StateText => Texts.Get(IsStarting ? "Agents.Starting" : IsRunning ? "Agents.Running" : "Agents.Stopped");

    /// <summary>Whether the inline remove confirmation is open.</summary>
    public bool IsRemoveConfirmOpen
    {
        get => _isRemoveConfirmOpen;
        set
        {
            if (_isRemoveConfirmOpen != value)
            {
                _isRemoveConfirmOpen = value;
                Raise(nameof(IsRemoveConfirmOpen));
            }
        }
    }

    /// <summary>Whether removing may need <c>git worktree remove --force</c>.</summary>
    public bool RemoveNeedsForce
    {
        get => _removeNeedsForce;
        set
        {
            if (_removeNeedsForce != value)
            {
                _removeNeedsForce = value;
                Raise(nameof(RemoveNeedsForce));
                // The question and Yes label both depend on this flag, so they are raised with it.
                Raise(nameof(RemoveQuestion));
                Raise(nameof(RemoveYesText));
            }
        }
    }

    /// <summary>Whoever is keeping the worktree open when it cannot be removed as it is.</summary>
    public IReadOnlyList<AgentFolderHolders.Holder> Holders
    {
        get => _holders;
        set
        {
            // A null list is stored as empty, so RemoveQuestion and RemoveYesText can read Count
            // without a null check.
            _holders = value ?? [];
            // Unlike the other setters there is no equality check, so every assignment raises
            // change events, even when it assigns the same list again.
            Raise(nameof(Holders));
            Raise(nameof(RemoveQuestion));
            Raise(nameof(RemoveYesText));
        }
    }

    /// <summary>Question text for the remove confirmation, in the installed language.</summary>
    public string RemoveQuestion
    {
        get
        {
            // Holders take precedence over the force flag: while anything holds the worktree, the
            // question names the holders whatever RemoveNeedsForce is.
            if (_holders.Count > 0)
            {
                return Texts.Format("Agents.HeldBy", string.Join(", ",
                    _holders.Select(h => h.Name + " (" + h.Id.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")")));
            }
            return _removeNeedsForce ? Texts.Get("Agents.RemoveAnyway") : Texts.Format("Agents.RemoveConfirm", Session.Name, Session.Branch);
        }
    }

    /// <summary>Yes button text — removing outright, forcing, or ending the holders first.</summary>
    public string RemoveYesText => Texts.Get(_holders.Count > 0 ? "Agents.EndAndRemove"
        : _removeNeedsForce ? "Agents.RemoveForce" : "Agents.RemoveYes");

    /// <summary>Starts the agent fresh.</summary>
    public AgentCommand StartCommand { get; }

    /// <summary>Starts the agent with <see cref="AgentProfile.ResumeCommand" />.</summary>
    public AgentCommand ContinueCommand { get; }

    /// <summary>Stops the agent.</summary>
    public AgentCommand StopCommand { get; }

    /// <summary>Opens the remove confirmation.</summary>
    public AgentCommand AskRemoveCommand { get; }

    /// <summary>Closes the remove confirmation without removing.</summary>
    public AgentCommand CancelRemoveCommand { get; }

    /// <summary>Removes the worktree and branch.</summary>
    public AgentCommand ConfirmRemoveCommand { get; }

    /// <summary>Asks the host to stop.</summary>
    public void RequestStop() => StopRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>Asks the host to start. If nothing listens yet, the start is held until it does.</summary>
    /// <param name="prompt">Something to ask of the agent once it is up.</param>
    public void RequestStart(string? prompt = null)
    {
        // A plain request always starts fresh, never continues; the prompt travels with the
        // request, including one held for a later listener.
        Start(new AgentStartRequest(Resume: false, Prompt: prompt));
    }

    /// <summary>Takes away a start that has been held until a listener asked for it.</summary>
    public AgentStartRequest? TakePendingStart()
    {
        // Reading clears the held start, so it is handed out once; a second call returns null
        // until another start is held.
        AgentStartRequest? held = _pendingStart;
        _pendingStart = null;
        return held;
    }

    /// <summary>Sends something typed to the running agent: a task, or an answer asked for.</summary>
    /// <returns>Whether a listener took it — asking while the agent is down changes nothing.</returns>
    public bool SendInput(string text)
    {
        // Null, empty and whitespace-only text throw rather than returning false, so an empty
        // answer never reaches the agent.
        ArgumentException.ThrowIfNullOrWhiteSpace(text);
        // Input goes nowhere while the agent is down or no host listens; the false return lets the
        // caller keep the text instead of losing it silently.
        if (!_isRunning || InputRequested == null)
        {
            return false;
        }
        InputRequested(this, text);
        return true;
    }

    /// <summary>Asks to start, holding the start for a listener to collect once it asks.</summary>
    private void Start(AgentStartRequest request)
    {
        // With no StartRequested listener yet, the request is kept rather than dropped; only the
        // latest one is kept, so a second start before a listener arrives replaces the first.
        if (StartRequested == null)
        {
            _pendingStart = request;
            return;
        }
        StartRequested(this, request);
    }

    private void Raise(string property)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
    }
}
