using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using Graft.Core.Text;
using Graft.Sdk;

namespace Graft.Modules.Agents.Tasks;

/// <summary>
/// One task's pull request — the Tasks window's <em>Hand In</em> tab.
/// <para>
/// The host, the worktree lookup and the session removal are injected, so a headless test sees
/// exactly what was sent and answered.
/// </para>
/// </summary>
public sealed partial class AgentHandInViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// The board owns the task rows; the hand-in only asks it to set state or delete.
    /// </summary>
    private readonly AgentTaskBoard _board;
    /// <summary>
    /// Read the task through this on every use, never cache it: the card may change while the
    /// window is open.
    /// </summary>
    private readonly Func<AgentTask> _task;
    private readonly IGraftHosting? _hosting;
    private readonly Func<AgentTask, string?> _workTreeOf;
    private readonly Func<AgentTask, Task<bool>> _removeSession;

    private PullRequestStatus? _status;
    private string? _message;
    private bool _isBusy;
    private bool _isAcceptConfirmOpen;

    public AgentHandInViewModel(
        AgentTaskBoard board,
        Func<AgentTask> task,
        IGraftHosting? hosting,
        Func<AgentTask, string?> workTreeOf,
        Func<AgentTask, Task<bool>> removeSession)
    {
        ArgumentNullException.ThrowIfNull(board);
        ArgumentNullException.ThrowIfNull(task);
        ArgumentNullException.ThrowIfNull(workTreeOf);
        ArgumentNullException.ThrowIfNull(removeSession);
        AgentsTexts.EnsureRegistered();
        _board = board;
        _task = task;
        _hosting = hosting;
        _workTreeOf = workTreeOf;
        _removeSession = removeSession;
        // Commands fire and forget their tasks; IsBusy greys them out until the work ends, so two
        // runs cannot overlap.
        OpenPullRequestCommand = new AgentCommand(
            () => _ = OpenPullRequestAsync(),
            () => CanOpenPullRequest && !_isBusy);
        RefreshCommand = new AgentCommand(
            () => _ = RefreshAsync(),
            () => HasPullRequest && _hosting is not null && !_isBusy);
        RerunCommand = new AgentCommand(
            () => _ = RerunAsync(),
            () => HasPullRequest && _hosting is not null && !_isBusy);
        OpenPageCommand = new AgentCommand(OpenPage, () => PageUrl is not null);
        // Asking only opens the in-view confirmation; the merge itself waits for
        // ConfirmAcceptCommand.
        AskAcceptCommand = new AgentCommand(
            () => IsAcceptConfirmOpen = true,
            () => HasPullRequest && _hosting is not null && !_isBusy);
        CancelAcceptCommand = new AgentCommand(() => IsAcceptConfirmOpen = false);
        // Confirm checks only the busy flag, since the confirmation can only have opened while
        // asking was allowed.
        ConfirmAcceptCommand = new AgentCommand(() => _ = AcceptAsync(), () => !_isBusy);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Raised when the hand-in wrote the task's file; the owner re-stamps the card.</summary>
    public event EventHandler<AgentTask>? TaskChanged;

    /// <summary>Raised once the task's session and row are gone — the window closes.</summary>
    public event EventHandler? Accepted;

    #region State

    /// <summary>The number the hand-in acts on, or <c>null</c> before there is one.</summary>
    public long? PullRequestNumber => ParseNumber(_task().PullRequest);

    /// <summary>Whether the task names a pull request the hand-in can act on.</summary>
    public bool HasPullRequest => PullRequestNumber is not null;

    public bool HasHosting => _hosting is not null;
    public bool NoHosting => _hosting is null;

    /// <summary>
    /// Opening is offered only when a host is configured, the task has no PR yet, the task is in
    /// progress or waiting for review on a branch, and there is a worktree to read the work from.
    /// </summary>
    public bool CanOpenPullRequest =>
        _hosting is not null &&
        !HasPullRequest &&
        (_task() is { Status: AgentTaskStatus.InProgress or AgentTaskStatus.NeedsReview, Branch.Length: > 0 } task) &&
        _workTreeOf(task) is not null;

    /// <summary>The sentence above the actions: the number and, once there is a verdict, the phase.</summary>
    public string StatusText
    {
        get
        {
            // A missing, blank or unparseable reference all read as no pull request yet.
            if (PullRequestNumber is not { } number)
            {
                return Texts.Get("Agents.HandInNoPullRequest");
            }

            string head = string.Create(CultureInfo.InvariantCulture, $"#{number}");
            PullRequestStatus? status = _status;
            // Before the first refresh answers there is no verdict, so only the number shows, e.g.
            // "#8".
            if (status is null)
            {
                return head;
            }

            string phase = Texts.Get("Agents.PullRequest." + status.Phase);
            string checks = status.HasChecks
                ? Texts.Format("Agents.HandInChecks", status.ChecksPassed, status.ChecksFailed, status.ChecksRunning)
                : Texts.Get("Agents.HandInNoChecks");
            return head + " · " + phase + " · " + checks;
        }
    }

    public string ChecksKey => PullRequestChecks.KeyOf(_status);
    public bool IsMerged => _status?.Phase == PullRequestPhase.Merged;

    public string? Message
    {
        get => _message;
        private set { if (Set(ref _message, value, nameof(Message))) Raise(nameof(HasMessage)); }
    }
    public bool HasMessage => _message is not null;

    public bool IsBusy
    {
        get => _isBusy;
        private set { if (Set(ref _isBusy, value, nameof(IsBusy))) RaiseCommands(); }
    }

    /// <summary>The accept confirmation rides the view like the column's name editor — no dialog service.</summary>
    public bool IsAcceptConfirmOpen
    {
        get => _isAcceptConfirmOpen;
        set => Set(ref _isAcceptConfirmOpen, value, nameof(IsAcceptConfirmOpen));
    }

    /// <summary>"Merge PR #8 and close this task?" — or, once merged, only the closing.</summary>
    public string AcceptQuestion => Texts.Format(
        IsMerged ? "Agents.HandInAcceptMerged" : "Agents.HandInAcceptQuestion",
        PullRequestNumber ?? 0,
        _task().Assignee ?? "—");

    public AgentCommand OpenPullRequestCommand { get; }
    public AgentCommand RefreshCommand { get; }
    public AgentCommand RerunCommand { get; }
    public AgentCommand OpenPageCommand { get; }
    public AgentCommand AskAcceptCommand { get; }
    public AgentCommand CancelAcceptCommand { get; }
    public AgentCommand ConfirmAcceptCommand { get; }

    #endregion

    #region Actions

    /// <summary>Fetches the pull request's state, or keeps what is there with a reason.</summary>
    public async Task RefreshAsync()
    {
        // Without a host or a number there is nothing to ask, so the busy flag is left alone.
        if (_hosting is not { } hosting || PullRequestNumber is not { } number)
        {
            return;
        }

        IsBusy = true;
        try
        {
            HostingAnswer<PullRequestStatus> answer = await hosting.GetPullRequestAsync(number);
            // A failed fetch yields a null value, which clears the last verdict; the error becomes
            // the message.
            _status = answer.Value;
            Message = answer.Error;
            RaiseState();
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Opens the task's pull request from the task's branch in its worktree.
    /// The title is the task's; the body carries the task's text and a pointer back to the task.
    /// </summary>
    private async Task OpenPullRequestAsync()
    {
        AgentTask task = _task();
        // Repeats the CanOpenPullRequest guards, since the task may have changed between enabling
        // and running.
        if (_hosting is not { } hosting || _workTreeOf(task) is not { } cwd || task.Branch is not { Length: > 0 } branch)
        {
            return;
        }

        IsBusy = true;
        try
        {
            string body = AgentTaskFile.Description(task.Body) + "\n\n" + Texts.Format("Agents.HandInBody", task.Id);
            // Trimmed so a task with no description does not send a body that opens with blank
            // lines.
            HostingAnswer<PullRequestLink> answer = await hosting.OpenPullRequestAsync(cwd, branch, task.Title, body.Trim());
            if (answer.Value is not { } link)
            {
                Message = answer.Error;
                return;
            }

            // Stored as the bare number, e.g. 8 becomes "8", which ParseNumber reads back.
            string number = link.Number.ToString(CultureInfo.InvariantCulture);
            // Opening moves the card to NeedsReview, keeping assignee and branch as they were.
            AgentTask? changed = _board.SetState(task.Id, AgentTaskStatus.NeedsReview, task.Assignee, task.Branch, number);
            if (changed is not null)
            {
                TaskChanged?.Invoke(this, changed);
            }
            Message = Texts.Format("Agents.HandInOpened", number);
            RaiseState();
            // RefreshAsync ends by clearing IsBusy itself, before this method's finally clears it
            // again.
            await RefreshAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Asks the host for another run of the pull request's failed checks; refreshes after.</summary>
    private async Task RerunAsync()
    {
        if (_hosting is not { } hosting || PullRequestNumber is not { } number)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // The answer's value is not used; any error replaces the started message.
            HostingAnswer<bool> answer = await hosting.RerunChecksAsync(number);
            Message = answer.Error ?? Texts.Get("Agents.HandInRerunStarted");
        }
        finally
        {
            IsBusy = false;
        }

        // Called only after IsBusy is cleared, because RefreshAsync sets and clears the flag
        // itself.
        await RefreshAsync();
    }

    /// <summary>
    /// Merges the pull request — unless it is merged already, which is the outcome the reviewer
    /// asked for — then removes the task's session first and the row after. A session that
    /// could not be removed is reported to the reviewer.
    /// </summary>
    private async Task AcceptAsync()
    {
        AgentTask task = _task();
        if (_hosting is not { } hosting || PullRequestNumber is not { } number)
        {
            return;
        }

        IsBusy = true;
        // The confirmation closes at once, so a second confirm cannot queue while the merge runs.
        IsAcceptConfirmOpen = false;
        try
        {
            // An already merged PR skips the merge call and goes straight to closing the task.
            if (!IsMerged)
            {
                HostingAnswer<bool> merge = await hosting.MergePullRequestAsync(number);
                // A failed merge stops here, so the session and the row both stay.
                if (!merge.IsOk)
                {
                    Message = Texts.Format("Agents.HandInMergeFailed", merge.Error ?? string.Empty);
                    return;
                }
            }

            // The session goes first and the row after; the row is deleted even when the session
            // stays, and only the message reports that.
            bool sessionGone = await _removeSession(task);
            _board.Delete(task.Id);
            if (!sessionGone)
            {
                Message = Texts.Get("Agents.HandInSessionKept");
            }

            // Raised in both cases, so the window closes once the row is gone.
            Accepted?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Message = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    #endregion

    #region Support

    /// <summary>Where the host's page is, when there is one to open.</summary>
    private string? PageUrl
    {
        get
        {
            string? url = _status?.Url;
            if (url is null)
            {
                string? reference = _task().PullRequest;
                // Without a fetched URL, only a reference that starts with http can be opened;
                // "#8" or "8" cannot.
                if (reference is null || !reference.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
                url = reference;
            }
            return url;
        }
    }

    private void OpenPage()
    {
        if (PageUrl is not { } url)
        {
            return;
        }

        try
        {
            // Shell execute hands the URL to the system's default browser; the process handle is
            // not needed.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Message = ex.Message;
        }
    }

    /// <summary>Re-reads the task — the card may have moved since the window opened.</summary>
    public void TaskUpdated()
    {
        RaiseState();
        RaiseCommands();
    }

    private void RaiseState()
    {
        // Every property here derives from the task or the status, so all of them are raised
        // together.
        foreach (string property in new[]
                 {
                     nameof(PullRequestNumber), nameof(HasPullRequest), nameof(CanOpenPullRequest),
                     nameof(StatusText), nameof(ChecksKey), nameof(IsMerged), nameof(AcceptQuestion),
                 })
        {
            Raise(property);
        }

        RaiseCommands();
    }

    private void RaiseCommands()
    {
        OpenPullRequestCommand.RaiseCanExecuteChanged();
        RefreshCommand.RaiseCanExecuteChanged();
        RerunCommand.RaiseCanExecuteChanged();
        OpenPageCommand.RaiseCanExecuteChanged();
        AskAcceptCommand.RaiseCanExecuteChanged();
        ConfirmAcceptCommand.RaiseCanExecuteChanged();
    }

    /// <summary>The pull request's number in whichever form the task holds it: <c>#8</c>, <c>8</c>, or a URL.</summary>
    [GeneratedRegex(@"^(?:#?(\d+)|.*/(?:pull|pulls|merge_requests|pull-requests)/(\d+)/?)$", RegexOptions.CultureInvariant)]
    private static partial Regex NumberPattern();

    public static long? ParseNumber(string? pullRequest)
    {
        if (string.IsNullOrWhiteSpace(pullRequest))
        {
            return null;
        }

        Match match = NumberPattern().Match(pullRequest.Trim());
        // Only one alternative can match, so the group that did not succeed is skipped.
        Group group = match.Groups[1].Success ? match.Groups[1] : match.Groups[2];
        // NumberStyles.None admits digits only; zero and values past long's range give null.
        return match.Success &&
            long.TryParse(group.ValueSpan, NumberStyles.None, CultureInfo.InvariantCulture, out long number) && number > 0
            ? number
            : null;
    }

    private bool Set<T>(ref T field, T value, string property)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        Raise(property);
        return true;
    }

    private void Raise(string property) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));

    #endregion
}
