using System.ComponentModel;
using Graft.Core.Text;
using Graft.Sdk;

namespace Graft.Modules.Agents.Tasks;

/// <summary>
/// One card in the hand-in queue: a work item that has been handed in or is waiting to be picked up, wrapping its <see cref="AgentTask"/>
/// with what a card needs — the keys behind its status and pull request, the pull request's check status (kept apart so a change touches
/// only the checks pill rather than the whole card), the task's question trimmed so it fits a card, and the assign prompt's options.
/// Identity, branch, report and the rest are reachable through <see cref="Task"/>.
/// </summary>
public sealed class AgentTaskItem : INotifyPropertyChanged
{
    /// <summary>The longest a question shows on its card before the rest is left to read in the detail pane.</summary>
    private const int MaxQuestionLength = 90;

    private readonly bool _hasHosting;
    private PullRequestStatus? _checks;

    public AgentTaskItem(AgentTask task, string? question, bool hasHosting, PullRequestStatus? checks,
        Action<AgentTaskItem, AgentProfile> assign, Action<AgentTaskItem> open)
    {
        ArgumentNullException.ThrowIfNull(task);
        ArgumentNullException.ThrowIfNull(assign);
        ArgumentNullException.ThrowIfNull(open);
        Task = task;
        // A question longer than 90 characters is cut to its first 90, trailing whitespace is
        // dropped, and an ellipsis is added, so a 120-character question shows as at most 91
        // characters; a null or shorter question passes through unchanged.
        Question = question is { Length: > MaxQuestionLength }
            ? string.Concat(question.AsSpan(0, MaxQuestionLength).TrimEnd(), "…")
            : question;
        _hasHosting = hasHosting;
        _checks = checks;
        // A parameter that is not a profile is ignored, so the command never calls assign with
        // anything else.
        AssignCommand = new AgentCommand(parameter => { if (parameter is AgentProfile profile) assign(this, profile); });
        OpenCommand = new AgentCommand(() => open(this));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The task behind the card.</summary>
    public AgentTask Task { get; }

    public string Title => Task.Title;
    public string Id => Task.Id;

    /// <summary>The status's enum name, which keys both the badge colour and its translated title.</summary>
    public string StatusKey => Task.Status.ToString();

    public string? Assignee => Task.Assignee;
    public bool HasAssignee => !string.IsNullOrEmpty(Task.Assignee);

    public string? Branch => Task.Branch;
    public bool HasBranch => !string.IsNullOrEmpty(Task.Branch);

    /// <summary>
    /// The pull request as it reads on the card, prefixed the way a link reads: a bare number such as <c>12</c> shows as <c>#12</c>, while
    /// anything else — a full URL or a <c>PR-…</c> style id — shows exactly as the hand-in handed it over.
    /// </summary>
    public string PullRequestText
    {
        get
        {
            var pullRequest = Task.PullRequest;
            // Only a non-empty, all-ASCII-digit value gets the hash prefix, so "12" reads "#12"
            // while "PR-12" or a URL is left alone; a null pull request reads as an empty string.
            return pullRequest is { Length: > 0 } && pullRequest.All(char.IsAsciiDigit) ? $"#{pullRequest}" : pullRequest ?? string.Empty;
        }
    }

    public bool HasPullRequest => !string.IsNullOrEmpty(Task.PullRequest);

    /// <summary>
    /// The pull request's number when the hand-in named one: the card's checks pill switches on this.
    /// </summary>
    public long? PullRequestNumber => AgentHandInViewModel.ParseNumber(Task.PullRequest);

    /// <summary>Keys the card's checks pill.</summary>
    public string ChecksKey => PullRequestChecks.KeyOf(_checks);

    /// <summary>The checks pill's tip: the pull request and its review phase, plus how the checks stand.</summary>
    public string ChecksTip
    {
        get
        {
            // With no parseable number there is no pill to describe, so the tip stays empty even
            // when the pull request text is present.
            if (PullRequestNumber is not { } number) return string.Empty;
            // Until the host has answered, the tip is just the pull request text, without phase or
            // checks.
            if (_checks is not { } status) return PullRequestText;
            // A merged pull request reports no checks summary, since its checks no longer bear on
            // the card.
            if (status.Phase == PullRequestPhase.Merged) return Texts.Format("Agents.TaskChecksMerged", PullRequestText);
            var checks = status.HasChecks ? Texts.Format("Agents.HandInChecks", status.ChecksPassed, status.ChecksFailed, status.ChecksRunning) : Texts.Get("Agents.HandInNoChecks");
            return $"{PullRequestText} · {Texts.Get($"Agents.PullRequest.{status.Phase}")} · {checks}";
        }
    }

    public bool HasReport => Task.HasReport;

    /// <summary>The recorded question, trimmed for the card.</summary>
    public string? Question { get; }

    public bool HasQuestion => !string.IsNullOrEmpty(Question);

    /// <summary>Whether the assign prompt belongs on the card: only a waiting task can be assigned again.</summary>
    public bool CanAssign => Task.Status == AgentTaskStatus.Waiting;

    /// <summary>The assign prompt's options — the installed profiles, the system shell last among them.</summary>
    public static IReadOnlyList<AgentProfile> Executors
    {
        get
        {
            // The list is rebuilt on every read, so the options follow profiles as they are
            // installed or removed.
            return AgentProfiles.ForMenu().Where(p => p.IsInstalled).ToList().AsReadOnly();
        }
    }

    /// <summary>The translated text for a task's report.</summary>
    public static string ReportText => Texts.Get("Agents.TaskReport");

    public AgentCommand AssignCommand { get; }

    public AgentCommand OpenCommand { get; }

    /// <summary>Folds the latest answer from the host in; the checks pill redraws only when something actually changed.</summary>
    public void SetChecks(PullRequestStatus? status)
    {
        // Equality here follows the status type's own comparison, so an unchanged answer raises
        // nothing and the pill does not redraw.
        if (_checks == status) return;
        _checks = status;
        // Both the key and the tip read the checks, so both must be raised together or the pill
        // and its tip fall out of step.
        Raise(nameof(ChecksKey));
        Raise(nameof(ChecksTip));
    }

    private void Raise(string property) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
}

/// <summary>One entry in the status filter's picker: a hand-in status, its translated title, and its key.</summary>
public sealed record AgentTaskStatusOption(AgentTaskStatus Status)
{
    public string Name => Texts.Get($"Agents.Status.{Status}");
    public string Key => Status.ToString();
    public override string ToString() => Name;
}
