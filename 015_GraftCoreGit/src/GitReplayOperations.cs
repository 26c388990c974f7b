/*
 * Starts, continues and aborts cherry-picks and reverts, detects one left unfinished, and merges
 * one revision, turning Git's outcome into a GitApplyResult status. Each operation first checks
 * repository state through GitRepositoryProbe, such as CHERRY_PICK_HEAD, REVERT_HEAD or
 * MERGE_HEAD. It then runs the command with the editor disabled and, on failure, probes again to
 * tell conflicts, local changes and other failures apart. HEAD is read before and after a run, and
 * the two are compared to tell a new commit from no change. Results pass through Finish or
 * FinishMerge, which log them with their step.
 */
using Microsoft.Extensions.Logging;

namespace Graft.Core.Git;

// Cherry-pick, revert and merge: the operations leaving a state in the
// repository to conclude, through the process runner.
public sealed partial class GitReplayOperations
{
    /// <summary>
    /// GIT_EDITOR names the command true, which exits at once without touching the file, so a
    /// message Git would open an editor for is kept as prepared and no command waits on a user.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string?> _noEditor = new Dictionary<string, string?>
    {
        ["GIT_EDITOR"] = "true",
    };

    private readonly GitProcessRunner _runner;
    private readonly ILogger<GitReplayOperations> _logger;

    public GitReplayOperations(GitProcessRunner runner, ILogger<GitReplayOperations> logger)
    {
        ArgumentNullException.ThrowIfNull(runner);
        ArgumentNullException.ThrowIfNull(logger);
        _runner = runner;
        _logger = logger;
    }

    // cherry-pick or revert of one revision. A merge commit needs its parent
    // number: without it the revision is never imported.
    public async Task<GitApplyResult> StartAsync(string repositoryPath, GitReplayKind kind,
        string revision, int? mainline, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);
        ArgumentNullException.ThrowIfNull(revision);

        // Any cherry-pick or revert left unfinished blocks a new start, whichever kind is
        // requested.
        var inProgress = await DetectInProgressAsync(repositoryPath, cancellationToken).ConfigureAwait(false);
        if (inProgress is { } ongoing)
        {
            return Finish(kind, "start", new(GitApplyStatus.InProgress,
                Graft.Core.Text.Texts.Format("Git.ReplayOperations.36", Describe(ongoing))));
        }

        // The revision is resolved to a commit hash, and only that hash is passed to Git
        // afterwards.
        var hash = await GitRepositoryProbe.ResolveCommitAsync(_runner, repositoryPath, revision, cancellationToken).ConfigureAwait(false);
        if (hash is null)
        {
            return Finish(kind, "start", new(GitApplyStatus.NotFound,
                Graft.Core.Text.Texts.Format("Git.ReplayOperations.37", revision)));
        }

        // A failed count yields 0 and is treated like a commit without parents: no mainline is
        // required, and a given one is refused below.
        var parents = await CountParentsAsync(repositoryPath, hash, cancellationToken).ConfigureAwait(false);
        if (parents > 1 && mainline is null)
        {
            return Finish(kind, "start", new(GitApplyStatus.MainlineRequired,
                Graft.Core.Text.Texts.Get("Git.ReplayOperations.38")));
        }
        // A mainline is accepted only for a merge commit and must name one of its parents: with 2
        // parents, 1 and 2 pass, while 0 or 3 give InvalidMainline.
        if (mainline is not null && (parents < 2 || mainline < 1 || mainline > parents))
        {
            return Finish(kind, "start", new(GitApplyStatus.InvalidMainline,
                Graft.Core.Text.Texts.Get("Git.ReplayOperations.39")));
        }

        // HEAD before the run, which may be null, lets DoneAsync tell a new commit from no change.
        var before = await GitRepositoryProbe.ReadHashAsync(_runner, repositoryPath, "HEAD", cancellationToken).ConfigureAwait(false);
        // For example, a revert of a merge with mainline 1 runs revert --no-edit -m 1 followed by
        // the hash.
        List<string> arguments = [CommandName(kind)];
        if (kind == GitReplayKind.Revert)
        {
            // --no-edit accepts git's generated message and never opens the editor.
            arguments.Add("--no-edit");
        }
        if (mainline is int number)
        {
            arguments.AddRange(["-m", number.ToString(System.Globalization.CultureInfo.InvariantCulture)]);
        }
        arguments.Add(hash);

        var result = await RunAsync(repositoryPath, arguments, cancellationToken).ConfigureAwait(false);
        if (result.Succeeded)
        {
            return Finish(kind, "start", await DoneAsync(repositoryPath, before, cancellationToken).ConfigureAwait(false));
        }

        // Conflicts are checked first because a conflicted operation also leaves its state
        // reference, which the next step would otherwise abort.
        var unmerged = await GitRepositoryProbe.ReadUnmergedPathsAsync(_runner, repositoryPath, cancellationToken).ConfigureAwait(false);
        if (unmerged.Count > 0)
        {
            return Finish(kind, "start", new(GitApplyStatus.Conflicts,
                Graft.Core.Text.Texts.Get("Git.ReplayOperations.40"), result.StandardError, unmerged));
        }
        // An operation left in progress without conflicts is aborted.
        if (await GitRepositoryProbe.ExistsAsync(_runner, repositoryPath, StateRef(kind), cancellationToken).ConfigureAwait(false))
        {
            // After the abort the start is reported as NothingToDo, so no state remains for
            // ContinueAsync or AbortAsync to find.
            await RunAsync(repositoryPath, [CommandName(kind), "--abort"], cancellationToken).ConfigureAwait(false);
            return Finish(kind, "start", new(GitApplyStatus.NothingToDo, Graft.Core.Text.Texts.Get("Git.ReplayOperations.41")));
        }
        // Git may decline on local changes.
        if (await GitRepositoryProbe.HasTrackedChangesAsync(_runner, repositoryPath, cancellationToken).ConfigureAwait(false))
        {
            // This is reached only when Git failed without conflicts and without a remaining state
            // reference; tracked changes are then taken as the cause.
            return Finish(kind, "start", new(GitApplyStatus.BlockedByLocalChanges,
                Graft.Core.Text.Texts.Get("Git.HeadOperations.32"), result.StandardError));
        }
        // With a readable HEAD the failure is reported as nothing to do, and when HEAD could not
        // be read it is reported as a plain failure.
        return Finish(kind, "start", before is not null
            ? new(GitApplyStatus.NothingToDo, Graft.Core.Text.Texts.Get("Git.ReplayOperations.41"), result.StandardError)
            : new(GitApplyStatus.Failed, Graft.Core.Text.Texts.Get("Git.BranchOperations.20"), result.StandardError));
    }

    /// <summary>
    /// Continues only when the state reference of that kind exists, and refuses while unmerged
    /// paths remain, before any command runs.
    /// </summary>
    public async Task<GitApplyResult> ContinueAsync(string repositoryPath, GitReplayKind kind,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);

        if (!await GitRepositoryProbe.ExistsAsync(_runner, repositoryPath, StateRef(kind), cancellationToken).ConfigureAwait(false))
        {
            return Finish(kind, "continue", new(GitApplyStatus.NotInProgress,
                Graft.Core.Text.Texts.Format("Git.ReplayOperations.42", Describe(kind))));
        }
        // Markers may remain although everything was resolved.
        var unmerged = await GitRepositoryProbe.ReadUnmergedPathsAsync(_runner, repositoryPath, cancellationToken).ConfigureAwait(false);
        if (unmerged.Count > 0)
        {
            // No command ran here, so there is no standard error to pass.
            return Finish(kind, "continue", new(GitApplyStatus.Conflicts,
                Graft.Core.Text.Texts.Get("Git.ReplayOperations.43"), null, unmerged));
        }

        // HEAD is read before --continue so that DoneAsync can tell whether a commit was made.
        var before = await GitRepositoryProbe.ReadHashAsync(_runner, repositoryPath, "HEAD", cancellationToken).ConfigureAwait(false);
        var result = await RunAsync(repositoryPath, [CommandName(kind), "--continue"], cancellationToken).ConfigureAwait(false);
        // When --continue fails but the state reference remains, the operation is still open and
        // is reported as NothingToDo with Git's error; once the reference is gone, it is reported
        // as Failed.
        return Finish(kind, "continue", result.Succeeded
            ? await DoneAsync(repositoryPath, before, cancellationToken).ConfigureAwait(false)
            : (await GitRepositoryProbe.ExistsAsync(_runner, repositoryPath, StateRef(kind), cancellationToken).ConfigureAwait(false)
                ? new GitApplyResult(GitApplyStatus.NothingToDo, Graft.Core.Text.Texts.Get("Git.ReplayOperations.44"), result.StandardError)
                : new GitApplyResult(GitApplyStatus.Failed, Graft.Core.Text.Texts.Get("Git.ReplayOperations.45"), result.StandardError)));
    }

    /// <summary>
    /// Aborts only when the state reference of that kind exists; otherwise it reports NotInProgress
    /// without running Git.
    /// </summary>
    public async Task<GitApplyResult> AbortAsync(string repositoryPath, GitReplayKind kind,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);

        if (!await GitRepositoryProbe.ExistsAsync(_runner, repositoryPath, StateRef(kind), cancellationToken).ConfigureAwait(false))
        {
            return Finish(kind, "abort", new(GitApplyStatus.NotInProgress,
                Graft.Core.Text.Texts.Format("Git.ReplayOperations.42", Describe(kind))));
        }

        var result = await RunAsync(repositoryPath, [CommandName(kind), "--abort"], cancellationToken).ConfigureAwait(false);
        return Finish(kind, "abort", result.Succeeded
            ? new GitApplyResult(GitApplyStatus.Done)
            : new GitApplyResult(GitApplyStatus.Failed, Graft.Core.Text.Texts.Get("Git.ReplayOperations.46"), result.StandardError));
    }

    // The operation a working copy has left to conclude, null if none.
    public async Task<GitReplayKind?> DetectInProgressAsync(string repositoryPath, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);

        // Kinds are checked in enum order and the first one with an existing state reference is
        // returned, so only one kind is ever reported.
        foreach (var kind in Enum.GetValues<GitReplayKind>())
        {
            if (await GitRepositoryProbe.ExistsAsync(_runner, repositoryPath, StateRef(kind), cancellationToken).ConfigureAwait(false))
            {
                return kind;
            }
        }
        return null;
    }

    // merge of one revision into the checked-out branch. No editor: --no-edit
    // accepts Git's generated message.
    public async Task<GitApplyResult> MergeAsync(string repositoryPath, string revision,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(revision);

        // A merge already in progress would blend into this one.
        if (await GitRepositoryProbe.ExistsAsync(_runner, repositoryPath, "MERGE_HEAD", cancellationToken).ConfigureAwait(false))
        {
            // Only MERGE_HEAD is checked here, not the cherry-pick or revert state.
            return FinishMerge(new(GitApplyStatus.InProgress, Graft.Core.Text.Texts.Get("Git.ReplayOperations.47")));
        }

        // A name starting with a hyphen would be read as another option.
        var hash = revision.StartsWith('-') ? null
            : await GitRepositoryProbe.ResolveCommitAsync(_runner, repositoryPath, revision, cancellationToken).ConfigureAwait(false);
        // A revision starting with a hyphen is reported NotFound without running Git.
        if (hash is null)
        {
            return FinishMerge(new(GitApplyStatus.NotFound,
                Graft.Core.Text.Texts.Format("Git.ReplayOperations.48", revision)));
        }

        var before = await GitRepositoryProbe.ReadHashAsync(_runner, repositoryPath, "HEAD", cancellationToken).ConfigureAwait(false);
        // The revision is passed as given, after it was resolved and checked for a leading hyphen
        // above.
        var result = await RunAsync(repositoryPath, ["merge", "--no-edit", revision], cancellationToken).ConfigureAwait(false);
        if (result.Succeeded)
        {
            var after = await GitRepositoryProbe.ReadHashAsync(_runner, repositoryPath, "HEAD", cancellationToken).ConfigureAwait(false);
            // A successful merge that leaves HEAD unchanged, as when the revision is already
            // contained, is reported NothingToDo; otherwise it is Done with the new HEAD.
            return FinishMerge(after == before
                ? new GitApplyResult(GitApplyStatus.NothingToDo, Graft.Core.Text.Texts.Get("Git.ReplayOperations.49"))
                : new GitApplyResult(GitApplyStatus.Done, NewHead: after));
        }

        // Failures are sorted as in StartAsync, without the abort step: conflicts first, then
        // tracked local changes, then any other failure.
        var unmerged = await GitRepositoryProbe.ReadUnmergedPathsAsync(_runner, repositoryPath, cancellationToken).ConfigureAwait(false);
        if (unmerged.Count > 0)
        {
            return FinishMerge(new(GitApplyStatus.Conflicts,
                Graft.Core.Text.Texts.Get("Git.ReplayOperations.50"), result.StandardError, unmerged));
        }
        if (await GitRepositoryProbe.HasTrackedChangesAsync(_runner, repositoryPath, cancellationToken).ConfigureAwait(false))
        {
            return FinishMerge(new(GitApplyStatus.BlockedByLocalChanges,
                Graft.Core.Text.Texts.Get("Git.HeadOperations.32"), result.StandardError));
        }
        return FinishMerge(new(GitApplyStatus.Failed,
            Graft.Core.Text.Texts.Get("Git.ReplayOperations.51"), result.StandardError));
    }

    /// <summary>
    /// Every merge result is logged under the command merge and the step start.
    /// </summary>
    private GitApplyResult FinishMerge(GitApplyResult result)
    {
        LogStep("merge", "start", result.Status, result.Details ?? string.Empty);
        return result;
    }

    /// <summary>
    /// Done only when HEAD is readable after the run and differs from before: before abc and after
    /// def gives Done with NewHead def, while after abc or null gives NothingToDo.
    /// </summary>
    private async Task<GitApplyResult> DoneAsync(string repositoryPath, string? before, CancellationToken cancellationToken)
    {
        var after = await GitRepositoryProbe.ReadHashAsync(_runner, repositoryPath, "HEAD", cancellationToken).ConfigureAwait(false);
        return after is not null && after != before
            ? new GitApplyResult(GitApplyStatus.Done, NewHead: after)
            : new GitApplyResult(GitApplyStatus.NothingToDo, Graft.Core.Text.Texts.Get("Git.ReplayOperations.41"));
    }

    // Parent count of one commit.
    private async Task<int> CountParentsAsync(string repositoryPath, string hash, CancellationToken cancellationToken)
    {
        // Output is the hash followed by its parents, separated by spaces, so the token count
        // minus one is the parent count: "a b c" gives 3 tokens and 2 parents, and a root commit
        // gives 0.
        var result = await GitRepositoryProbe.RunAsync(_runner, repositoryPath,
            ["rev-list", "--no-walk", "--parents", hash], cancellationToken, background: true).ConfigureAwait(false);
        return result.Succeeded
            ? result.StandardOutputText.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Length - 1
            : 0;
    }

    /// <summary>
    /// Replay commands go straight to the runner with the no-editor environment, while state checks
    /// and the parent count go through GitRepositoryProbe.
    /// </summary>
    private Task<GitResult> RunAsync(string repositoryPath,
        IReadOnlyList<string> arguments, CancellationToken cancellationToken)
        => _runner.RunAsync(new GitCommand { Arguments = arguments, WorkingDirectory = repositoryPath, Environment = _noEditor }, cancellationToken);

    /// <summary>
    /// Any kind other than CherryPick maps to revert, here and in StateRef and Describe.
    /// </summary>
    private static string CommandName(GitReplayKind kind)
        => kind == GitReplayKind.CherryPick ? "cherry-pick" : "revert";

    private static string StateRef(GitReplayKind kind)
        => kind == GitReplayKind.CherryPick ? "CHERRY_PICK_HEAD" : "REVERT_HEAD";

    private static string Describe(GitReplayKind kind)
        => kind == GitReplayKind.CherryPick ? "cherry-pick" : "revert";

    /// <summary>
    /// Logs the result at debug level with command, step and details (empty when null) and returns
    /// it unchanged, so each return can be wrapped.
    /// </summary>
    private GitApplyResult Finish(GitReplayKind kind, string step, GitApplyResult result)
    {
        LogStep(CommandName(kind), step, result.Status, result.Details ?? string.Empty);
        return result;
    }

    [LoggerMessage(EventId = 1920, EventName = "Git.Replay", Level = LogLevel.Debug,
        Message = "{Command} {Step}: {Status} {Details}")]
    private partial void LogStep(string command, string step, GitApplyStatus status, string details);
}
