using Graft.Core.Text;

using Microsoft.Extensions.Logging;

namespace Graft.Core.Git;

/// <summary>
/// Undoes the last operation on the current branch - a commit, a reset or a rebase - through
/// its reflog: the entry before the newest names the commit the branch was at before the
/// operation, and <c>git reset</c> to it removes what the operation added.
/// </summary>
public sealed partial class GitUndoOperations
{
    private readonly GitProcessRunner _runner;
    private readonly GitReflogReader _reflog;
    private readonly GitHeadOperations _head;
    private readonly ILogger<GitUndoOperations> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="GitUndoOperations"/> class.
    /// </summary>
    /// <param name="runner">Runs the child <c>git</c> processes.</param>
    /// <param name="reflog">Reads the branch's reflog to name the operation the undo concerns.</param>
    /// <param name="head">Resets the current branch to the commit the undo reaches.</param>
    /// <param name="logger">The logger to log through.</param>
    public GitUndoOperations(
        GitProcessRunner runner, GitReflogReader reflog, GitHeadOperations head, ILogger<GitUndoOperations> logger)
    {
        ArgumentNullException.ThrowIfNull(runner);
        ArgumentNullException.ThrowIfNull(reflog);
        ArgumentNullException.ThrowIfNull(head);
        ArgumentNullException.ThrowIfNull(logger);
        _runner = runner;
        _reflog = reflog;
        _head = head;
        _logger = logger;
    }

    /// <summary>
    /// Reads what the undo would reset the current branch to, without resetting it.
    /// </summary>
    /// <returns>The plan accompanied by a message; no plan when there is no current branch or
    /// nothing to undo.</returns>
    public async Task<GitUndoResult> PlanAsync(string repositoryPath, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);

        var branch = await GitRepositoryProbe.ReadCurrentBranchAsync(_runner, repositoryPath, cancellationToken).ConfigureAwait(false);
        if (branch is null)
        {
            return new GitUndoResult(GitOperationStatus.NoCurrentBranch, null, Texts.Get("Git.BranchOperations.13"));
        }

        // The two newest reflog entries of the branch: the newest is the operation, the
        // second names the commit the branch was at before it - what the undo resets to.
        var entries = await _reflog.ReadAsync(repositoryPath, branch, 0, 2, cancellationToken).ConfigureAwait(false);
        // A branch with a single reflog entry has no earlier position to return to, so there is
        // nothing to undo.
        if (entries is null || entries.Count < 2)
        {
            return new GitUndoResult(GitOperationStatus.NoChanges, null, Texts.Get("Git.UndoOperations.71"));
        }

        // A commit is undone with `--soft`, so the work it recorded remains staged and
        // committing again right away restores the committed state; every other operation
        // is undone with `--keep`, which refuses to discard a local change.
        GitResetMode mode = ChooseMode(entries[0].Message);
        // The hash of the newest entry is where the branch is now; the second entry's hash is the
        // target.
        return new GitUndoResult(GitOperationStatus.Succeeded, new GitUndoPlan(branch, entries[0].Hash, entries[1].Hash, entries[0].Message, mode));
    }

    /// <summary>
    /// Undoes it. Nothing happens unless <paramref name="confirmed"/> - the caller plans
    /// first, asks the user, and only then confirms.
    /// </summary>
    public async Task<GitUndoResult> UndoAsync(
        string repositoryPath, GitResetMode? mode, bool confirmed, CancellationToken cancellationToken)
    {
        // Removing the working tree's changes is not offered.
        if (mode == GitResetMode.Hard)
        {
            // This check comes before planning, so a Hard request is rejected even when there is
            // nothing to undo.
            throw new ArgumentOutOfRangeException(nameof(mode), mode, "Undo never discards local changes.");
        }

        GitUndoResult planned = await PlanAsync(repositoryPath, cancellationToken).ConfigureAwait(false);
        // With no branch or nothing to undo, the plan's status and message are passed through
        // unchanged.
        if (planned.Plan is not { } plan)
        {
            return planned;
        }

        // Which reflog entry to step back to is fixed - the previous one - but which reset
        // mode to use is the user's, and defaulted from the operation being undone.
        plan = plan with { Mode = mode ?? plan.Mode };

        if (!confirmed)
        {
            // An unconfirmed call still returns the plan with the user's mode applied, so the
            // caller can show exactly what confirming would do.
            return new GitUndoResult(GitOperationStatus.NotAllowed, plan, Texts.Get("Git.UndoOperations.72"));
        }

        // The plan is read again here rather than taken from the caller, so the reset targets the
        // reflog as it is now, even if it moved since the user was asked.
        GitOperationResult result = await _head.ResetAsync(repositoryPath, plan.ToHash, plan.Mode, confirmed: false, cancellationToken).ConfigureAwait(false);
        LogUndo(plan.Branch, plan.Mode, result.Status);
        return new GitUndoResult(result.Status, plan, result.Message, result.Details);
    }

    /// <summary>Chooses the reset mode for an undo, from the reflog message of the operation being undone.
    /// </summary>
    /// <param name="reflogMessage">The operation's reflog message.</param>
    /// <returns>The reset mode the operation is undone with.</returns>
    private static GitResetMode ChooseMode(string reflogMessage)
        => reflogMessage.StartsWith("commit", StringComparison.Ordinal) ? GitResetMode.Soft : GitResetMode.Keep;

    [LoggerMessage(EventId = 1940, EventName = "Git.Undo", Level = LogLevel.Information, Message = "Undo on {Branch} with reset {Mode}: {Status}")]
    private partial void LogUndo(string branch, GitResetMode mode, GitOperationStatus status);
}

/// <summary>
/// What an undo would do: reset <paramref name="Branch"/> from <paramref name="FromHash"/>
/// to <paramref name="ToHash"/>, undoing <paramref name="UndoneOperation"/> with a reset
/// <paramref name="Mode"/>.
/// </summary>
public sealed record GitUndoPlan(string Branch, string FromHash, string ToHash, string UndoneOperation, GitResetMode Mode);

/// <summary>
/// The outcome of planning or performing an undo; the <see cref="Plan"/> is what would be
/// undone, and the status and message say whether there is anything to undo at all.
/// </summary>
public sealed record GitUndoResult(GitOperationStatus Status, GitUndoPlan? Plan, string? Message = null, string? Details = null)
{
    /// <summary>Whether the status is <see cref="GitOperationStatus.Succeeded"/>.</summary>
    public bool Succeeded => Status == GitOperationStatus.Succeeded;
}
