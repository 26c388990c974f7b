using System.Collections.Immutable;
using System.Globalization;
using System.Text;
using Graft.Core.Text;
using Microsoft.Extensions.Logging;

namespace Graft.Core.Git.Rebase;

/// <summary>
/// Interactive rebase over the git client: reading the work-tree's rebase state from the files a stopped or running
/// <c>git rebase</c> keeps under its directories, applying an edited plan, and continuing, skipping, or aborting.
/// </summary>
/// <remarks>
/// <para>
/// The whole plan is applied through one <c>git rebase --interactive</c>: <c>GIT_SEQUENCE_EDITOR</c> copies the
/// plan's todo over the one git generates, and <c>GIT_EDITOR</c> runs a script that gives each reworded commit the
/// plan's message. Dropping, reordering, squashing, and rewording are all git's own machinery, and a stop for a
/// conflict or an <c>edit</c> leaves the ordinary stopped-rebase state the rest of the session resolves and finishes.
/// </para>
/// <para>
/// The helper files the editors read -- the plan's todo and the messages -- are written under a directory inside
/// the git dir and deleted once the rebase is no longer in progress.
/// </para>
/// </remarks>
public sealed partial class GitRebaseOperations
{
    /// <summary>
    /// The timeout of a rebase run: a session replaying many commits, each run through the user's hooks, can take long.
    /// </summary>
    private static readonly TimeSpan _rebaseTimeout = TimeSpan.FromMinutes(10);

    /// <summary>The directory, under the git dir, the helper files of the run in flight are written to.</summary>
    private const string HelperDirectoryName = "graft-rebase";

    /// <summary>
    /// The sequence editor: copies the plan's todo over the todo file git hands it.
    /// </summary>
    private static readonly string SequenceEditor = "cp \"$GRAFT_REBASE_DIR/todo\"";

    /// <summary>
    /// The commit-message editor: runs the script that hands a reworded commit the plan's message.
    /// </summary>
    private static readonly string MessageEditor = "sh \"$GRAFT_REBASE_DIR/editor.sh\"";

    /// <summary>
    /// Replaces the message git proposes for a reworded commit with the plan's: the proposed message's first line is
    /// matched against the original subjects in plan order, each used once, and any other editor request is left
    /// exactly as git proposed it.
    /// </summary>
    private const string EditorScript = """
        #!/bin/sh
        # Graft: gives a reworded commit the message from the plan; any other editor request is left as git proposes it.
        d="$GRAFT_REBASE_DIR"
        first=$(head -n 1 "$1" | tr -d '\r')
        n=1
        while [ -f "$d/orig$n" ]; do
          if [ ! -f "$d/used$n" ] && [ "$(head -n 1 "$d/orig$n" | tr -d '\r')" = "$first" ]; then
            cp "$d/new$n" "$1" && : > "$d/used$n"
            exit 0
          fi
          n=$((n + 1))
        done
        exit 0
        """;

    private readonly GitProcessRunner _runner;
    private readonly ILogger<GitRebaseOperations> _logger;

    public GitRebaseOperations(GitProcessRunner runner, ILogger<GitRebaseOperations> logger)
    {
        ArgumentNullException.ThrowIfNull(runner);
        ArgumentNullException.ThrowIfNull(logger);

        _runner = runner;
        _logger = logger;
    }

    /// <summary>The commits the plan's upstream would put before <c>HEAD</c>, oldest first and with its subject.</summary>
    public async Task<GitRebaseListResult> ListCommitsAsync(string repositoryPath, string upstream,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);
        ArgumentNullException.ThrowIfNull(upstream);

        // `--cherry-pick`, not a plain range, so a change the upstream already carries under another oid is not put
        // up for a plan to pick again; and `--reverse --topo-order` keeps a parent before its children even where
        // commit dates run backwards, which a todo that picks a child before its parent would not apply.
        if (!IsRevision(upstream))
        {
            // An upstream that could be read as an option or that spans lines is refused before
            // git runs.
            return new GitRebaseListResult(GitOperationStatus.InvalidPath, Texts.Get("Git.BisectOperations.6"), Array.Empty<GitRebaseCommit>());
        }

        GitResult result = await _runner.RunAsync(new GitCommand
        {
            Arguments = ["log", "-z", "--reverse", "--topo-order", "--no-merges", "--right-only", "--cherry-pick",
                "--format=%H%x1f%s", upstream + "...HEAD", "--"],
            WorkingDirectory = repositoryPath,
            IsBackgroundRead = true,
        }, cancellationToken).ConfigureAwait(false);

        if (!result.Succeeded)
        {
            LogFailed("list", result.ExitCode, result.StandardError);
            return new GitRebaseListResult(GitOperationStatus.NotFound, Texts.Get("Git.RebaseOperations.85"), Array.Empty<GitRebaseCommit>());
        }

        List<GitRebaseCommit> commits = new();
        foreach (string entry in result.StandardOutputText.Split('\0', StringSplitOptions.RemoveEmptyEntries))
        {
            // The split limit of 2 keeps a subject that itself contains the 0x1F separator whole.
            // A record with no separator gets an empty subject.
            string[] fields = entry.Trim('\n').Split('\u001f', 2);
            commits.Add(new GitRebaseCommit(fields[0], fields.Length > 1 ? fields[1] : string.Empty));
        }

        return new GitRebaseListResult(GitOperationStatus.Succeeded, null, commits);
    }

    /// <summary>
    /// The rebase currently stopped or running in the work-tree, read off the directories git keeps for it, or
    /// <see cref="GitRebaseState.None"/> where there is none.
    /// </summary>
    public async Task<GitRebaseState> ReadStateAsync(string repositoryPath, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);

        string? merge = await GitPathAsync(repositoryPath, "rebase-merge", cancellationToken).ConfigureAwait(false);
        string? apply = await GitPathAsync(repositoryPath, "rebase-apply", cancellationToken).ConfigureAwait(false);
        // Conflicts are read on every call, so a state with no rebase can still list unmerged
        // paths.
        IReadOnlyList<string> conflicts = await ReadConflictsAsync(repositoryPath, cancellationToken).ConfigureAwait(false);

        if (merge is not null && Directory.Exists(merge))
        {
            List<GitRebaseTodoLine> pending = ReadTodo(Path.Combine(merge, "git-rebase-todo"));
            bool amending = File.Exists(Path.Combine(merge, "amend"));

            // A conflict outranks the amend marker, and with neither the stop is reported as
            // paused.
            return new GitRebaseState(true,
                conflicts.Count > 0 ? GitRebaseStopReason.Conflict : amending ? GitRebaseStopReason.Edit : GitRebaseStopReason.Paused,
                ReadNumber(Path.Combine(merge, "msgnum")), ReadNumber(Path.Combine(merge, "end")),
                ReadLine(Path.Combine(merge, "head-name")), ReadLine(Path.Combine(merge, "onto")),
                ReadLine(Path.Combine(merge, "stopped-sha")), pending, conflicts);
        }

        return apply is not null && Directory.Exists(apply)
            ? new GitRebaseState(true, conflicts.Count > 0 ? GitRebaseStopReason.Conflict : GitRebaseStopReason.Paused,
                0, 0, null, null, null, Array.Empty<GitRebaseTodoLine>(), conflicts)
            : GitRebaseState.None;
    }

    /// <summary>
    /// Applies the edited plan: <c>pick</c>, <c>reword</c>, <c>edit</c>, <c>squash</c>, <c>fixup</c>, and <c>drop</c>
    /// exactly as their names say, onto <see cref="GitRebasePlan.Onto"/> when the plan names one. A run that stops
    /// comes back <see cref="GitRebaseOutcome.Stopped"/> with the stop's state, and the session resolves it exactly
    /// as it resolves any other rebase's.
    /// </summary>
    /// <remarks>
    /// Without <paramref name="autostash"/> the rebase is started only from a work-tree without changes to tracked
    /// files; with it, git stashes the changes before the replay and puts them back after it.
    /// </remarks>
    public async Task<GitRebaseResult> StartAsync(string repositoryPath, GitRebasePlan plan, bool autostash,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);
        ArgumentNullException.ThrowIfNull(plan);

        GitRebaseState state = await ReadStateAsync(repositoryPath, cancellationToken).ConfigureAwait(false);

        if (state.InProgress)
        {
            // A rebase already stopped or running must be finished or aborted before a new plan is
            // applied.
            return Refuse(Texts.Get("Git.RebaseOperations.86"), state);
        }

        (string? error, IReadOnlyList<GitRebaseCommit>? commits) = await ValidatePlanAsync(repositoryPath, plan, cancellationToken).ConfigureAwait(false);

        if (commits is null)
        {
            return Refuse(error!, state);
        }

        if (!autostash && await HasTrackedChangesAsync(repositoryPath, cancellationToken).ConfigureAwait(false))
        {
            return Refuse(Texts.Get("Git.RebaseOperations.87"), state);
        }

        string? helpers = await HelperDirectoryAsync(repositoryPath, cancellationToken).ConfigureAwait(false);

        if (helpers is null)
        {
            return new GitRebaseResult(GitRebaseOutcome.Failed, Texts.Get("Git.RebaseOperations.88"), state, null);
        }

        try
        {
            WriteHelperFiles(helpers, commits, plan);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Whatever was partly written is removed before reporting the failure.
            DeleteHelpers(helpers);
            LogHelperFailed(exception, helpers);
            return new GitRebaseResult(GitRebaseOutcome.Failed, Texts.Get("Git.RebaseOperations.88"), state, exception.Message);
        }

        LogStarting(repositoryPath, plan.Upstream, plan.Entries.Count);

        // The flag is always passed one way or the other, so a configured rebase.autoStash never
        // overrides the caller's choice.
        List<string> arguments = ["rebase", "--interactive", autostash ? "--autostash" : "--no-autostash"];
        if (plan.Onto is not null)
        {
            arguments.Add("--onto");
            arguments.Add(plan.Onto);
        }

        arguments.Add(plan.Upstream);

        GitResult result = await RunAsync(repositoryPath, arguments, helpers, true, cancellationToken).ConfigureAwait(false);
        return await FinishAsync("start", repositoryPath, result, helpers, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Continues the stopped rebase once its conflicts are resolved.</summary>
    public Task<GitRebaseResult> ContinueAsync(string repositoryPath, CancellationToken cancellationToken)
        => StepAsync(repositoryPath, "--continue", requireResolved: true, cancellationToken);

    /// <summary>Skips the stopped commit whole, as the plan no longer meaning it.</summary>
    public Task<GitRebaseResult> SkipAsync(string repositoryPath, CancellationToken cancellationToken)
        => StepAsync(repositoryPath, "--skip", requireResolved: false, cancellationToken);

    /// <summary>Throws away the rebase, back to the branch and state it started from.</summary>
    public Task<GitRebaseResult> AbortAsync(string repositoryPath, CancellationToken cancellationToken)
        => StepAsync(repositoryPath, "--abort", requireResolved: false, cancellationToken);

    /// <summary>Runs <c>git rebase</c> with <paramref name="option"/> against the rebase in progress.</summary>
    private async Task<GitRebaseResult> StepAsync(string repositoryPath, string option, bool requireResolved, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);

        GitRebaseState state = await ReadStateAsync(repositoryPath, cancellationToken).ConfigureAwait(false);

        if (!state.InProgress)
        {
            return Refuse(Texts.Get("Git.RebaseOperations.90"), state);
        }

        // Skip and abort are allowed with conflicts left, since both discard the stopped commit's
        // work.
        if (requireResolved && state.ConflictedPaths.Count > 0)
        {
            return Refuse(Texts.Get("Git.RebaseOperations.91"), state);
        }

        // The helpers are kept while the rebase is stopped, so a continued run still hands reworded commits their
        // messages; where they are absent the editors do nothing.
        string? helpers = await HelperDirectoryAsync(repositoryPath, cancellationToken).ConfigureAwait(false);
        bool withHelpers = helpers is not null && File.Exists(Path.Combine(helpers, "editor.sh"));

        // Without helpers both editors are ":", so the empty directory value is never read.
        GitResult result = await RunAsync(repositoryPath, ["rebase", option], helpers ?? string.Empty, withHelpers, cancellationToken).ConfigureAwait(false);
        return await FinishAsync(option, repositoryPath, result, helpers, cancellationToken).ConfigureAwait(false);
    }

    private async Task<GitRebaseResult> FinishAsync(string operation, string repositoryPath, GitResult result, string? helpers, CancellationToken cancellationToken)
    {
        GitRebaseState state = await ReadStateAsync(repositoryPath, cancellationToken).ConfigureAwait(false);

        // The helper files are deleted only once no rebase is in progress. A stop keeps them so a
        // later continue still rewords the remaining commits.
        if (!state.InProgress && helpers is not null)
        {
            DeleteHelpers(helpers);
        }

        GitRebaseResult outcome;

        if (state.InProgress)
        {
            // A stop while the rebase still runs -- a conflict, an edit -- is the session's to resolve: reported as a
            // stop, with the state to resolve from.
            outcome = result.Succeeded || state.StopReason == GitRebaseStopReason.Conflict
                ? new GitRebaseResult(GitRebaseOutcome.Stopped, StopMessage(state), state, null)
                : new GitRebaseResult(GitRebaseOutcome.Failed, Texts.Get("Git.RebaseOperations.92"), state, result.StandardError);
        }
        else if (!result.Succeeded)
        {
            // Gone without a stop and without succeeding is the operation's own error.
            outcome = new GitRebaseResult(GitRebaseOutcome.Failed, Texts.Get("Git.RebaseOperations.93"), state, result.StandardError);
        }
        else
        {
            // Only the option string tells an abort apart from a completion, because both end with
            // no rebase in progress and a successful exit.
            outcome = operation == "--abort"
                ? new GitRebaseResult(GitRebaseOutcome.Aborted, null, state, null)
                : new GitRebaseResult(GitRebaseOutcome.Completed, null, state, null);
        }

        LogFinished(operation, outcome.Outcome, state.StopReason, result.ExitCode);

        if (outcome.Outcome == GitRebaseOutcome.Failed)
        {
            LogFailed(operation, result.ExitCode, result.StandardError);
        }

        return outcome;
    }

    private static string StopMessage(GitRebaseState state) => state.StopReason switch
    {
        GitRebaseStopReason.Conflict => Texts.Get("Git.RebaseOperations.94"),
        GitRebaseStopReason.Edit => Texts.Get("Git.RebaseOperations.95"),
        _ => Texts.Get("Git.RebaseOperations.96"),
    };

    private GitRebaseResult Refuse(string message, GitRebaseState state)
    {
        LogRefused(message);
        return new GitRebaseResult(GitRebaseOutcome.Refused, message, state, null);
    }

    /// <summary>
    /// Checks the plan against the commits the upstream would replay: the reason it cannot be applied, or the
    /// listed commit of every plan entry, in plan order.
    /// </summary>
    private async Task<(string? Error, IReadOnlyList<GitRebaseCommit>? Commits)> ValidatePlanAsync(string repositoryPath, GitRebasePlan plan,
        CancellationToken cancellationToken)
    {
        // Onto is optional and checked only when the plan names one.
        if (!IsRevision(plan.Upstream) || plan.Onto is not null && !IsRevision(plan.Onto))
        {
            return (Texts.Get("Git.RebaseOperations.97"), null);
        }

        if (plan.Entries.Count == 0)
        {
            return (Texts.Get("Git.RebaseOperations.98"), null);
        }

        if (plan.Entries.Any(e => !IsRevision(e.Commit)))
        {
            return (Texts.Get("Git.RebaseOperations.99"), null);
        }

        // A reword with an empty message would give the editor nothing to replace git's proposal
        // with.
        if (plan.Entries.Any(e => e.Action == GitRebaseAction.Reword && string.IsNullOrWhiteSpace(e.Message)))
        {
            return (Texts.Get("Git.RebaseOperations.100"), null);
        }

        List<GitRebasePlanEntry> kept = plan.Entries.Where(e => e.Action != GitRebaseAction.Drop).ToList();

        if (kept.Count > 0 && kept[0].Action is GitRebaseAction.Squash or GitRebaseAction.Fixup)
        {
            return (Texts.Get("Git.RebaseOperations.101"), null);
        }

        for (int i = 0; i + 1 < kept.Count; i++)
        {
            // Only kept entries are considered, so a dropped entry between a reword and a
            // following squash or fixup does not separate them. The plan is still refused.
            if (kept[i].Action == GitRebaseAction.Reword && kept[i + 1].Action is GitRebaseAction.Squash or GitRebaseAction.Fixup)
            {
                return (Texts.Get("Git.RebaseOperations.102"), null);
            }
        }

        GitRebaseListResult listed = await ListCommitsAsync(repositoryPath, plan.Upstream, cancellationToken).ConfigureAwait(false);

        if (listed.Status != GitOperationStatus.Succeeded)
        {
            return (listed.Message, null);
        }

        IReadOnlyList<string>? resolved = await ResolveAsync(repositoryPath, plan.Entries.Select(e => e.Commit).ToList(), cancellationToken).ConfigureAwait(false);

        if (resolved is null)
        {
            return (Texts.Get("Git.RebaseOperations.103"), null);
        }

        // Both lists are sorted before comparing, so the plan may reorder commits freely. It must
        // still name every listed commit exactly once and nothing else. For example, listed
        // {a,b,c} against planned {c,a,b} passes, while {a,a,c} or {a,b} is refused.
        if (!listed.Commits.Select(c => c.Oid).Order(StringComparer.Ordinal).SequenceEqual(resolved.Order(StringComparer.Ordinal), StringComparer.Ordinal))
        {
            return (Texts.Get("Git.RebaseOperations.104"), null);
        }

        List<GitRebaseCommit> commits = new();
        for (int i = 0; i < resolved.Count; i++)
        {
            // The listing's own entry for the commit: the helper matches rewords by the listing's subject.
            commits.Add(listed.Commits.First(c => c.Oid == resolved[i]));
        }

        return (null, commits);
    }

    /// <summary>
    /// Every plan revision to the full identifier the work-tree resolves it to, which is what the todo and the
    /// editor's lookup name commits by. <c>null</c> where one does not resolve to a commit.
    /// </summary>
    private async Task<IReadOnlyList<string>?> ResolveAsync(string repositoryPath, List<string> commits, CancellationToken cancellationToken)
    {
        GitResult result = await _runner.RunAsync(new GitCommand
        {
            Arguments = ["rev-parse", "--revs-only", .. commits.Select(c => c + "^{commit}")],
            WorkingDirectory = repositoryPath,
            IsBackgroundRead = true,
        }, cancellationToken).ConfigureAwait(false);

        if (!result.Succeeded)
        {
            return null;
        }

        string[] oids = result.StandardOutputText.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // With --revs-only, rev-parse prints one line per revision it resolves. Fewer lines than
        // revisions given means some did not resolve, and the whole plan is treated as unresolved.
        return oids.Length == commits.Count ? oids : null;
    }

    /// <summary>Writes the helper files the todo and editor read, into the <paramref name="helpers"/> directory.</summary>
    private static void WriteHelperFiles(string helpers, IReadOnlyList<GitRebaseCommit> commits, GitRebasePlan plan)
    {
        // Files left by an earlier run are cleared first, so a stale orig or used file cannot
        // match a reword of this run.
        DeleteHelpers(helpers);
        Directory.CreateDirectory(helpers);

        UTF8Encoding encoding = new(false);
        StringBuilder todo = new();
        int number = 0;

        for (int i = 0; i < plan.Entries.Count; i++)
        {
            GitRebasePlanEntry entry = plan.Entries[i];
            GitRebaseCommit commit = commits[i];

            todo.Append(entry.Action.ToString().ToLowerInvariant()).Append(' ').Append(commit.Oid).Append(' ').Append(commit.Subject).Append('\n');

            if (entry.Action == GitRebaseAction.Reword)
            {
                number++;

                // The commit's original subject, which the editor matches the proposed message's first line against.
                File.WriteAllText(Path.Combine(helpers, "orig" + number.ToString(System.Globalization.CultureInfo.InvariantCulture)), commit.Subject + "\n", encoding);
                // Trailing whitespace and blank lines are cut and exactly one newline is added.
                // For example, "Fix\n\n" is written as "Fix\n".
                File.WriteAllText(Path.Combine(helpers, "new" + number.ToString(System.Globalization.CultureInfo.InvariantCulture)), entry.Message!.TrimEnd() + "\n", encoding);
            }
        }

        File.WriteAllText(Path.Combine(helpers, "todo"), todo.ToString(), encoding);
        // The script is forced to LF endings and given a final newline, because sh would otherwise
        // read a \r as part of each command.
        File.WriteAllText(Path.Combine(helpers, "editor.sh"), EditorScript.ReplaceLineEndings("\n") + "\n", encoding);
    }

    private static void DeleteHelpers(string helpers)
    {
        try
        {
            if (Directory.Exists(helpers))
            {
                Directory.Delete(helpers, true);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A locked file is left behind, harmlessly: it is not read again once the rebase has ended.
        }
    }

    private Task<GitResult> RunAsync(string repositoryPath, IReadOnlyList<string> arguments, string helpers, bool withHelpers,
        CancellationToken cancellationToken)
    {
        // The helpers' directory reaches the editors git spawns through the environment; without helpers both
        // editors are `:`, which leaves the todo and every message as git proposes them.
        Dictionary<string, string?> environment = new()
        {
            ["GIT_SEQUENCE_EDITOR"] = withHelpers ? SequenceEditor : ":",
            ["GIT_EDITOR"] = withHelpers ? MessageEditor : ":",
            ["GRAFT_REBASE_DIR"] = helpers.Replace('\\', '/'),
        };

        return _runner.RunAsync(new GitCommand
        {
            Arguments = arguments,
            WorkingDirectory = repositoryPath,
            Timeout = _rebaseTimeout,
            Environment = environment,
        }, cancellationToken);
    }

    private async Task<bool> HasTrackedChangesAsync(string repositoryPath, CancellationToken cancellationToken)
    {
        // Untracked files do not keep a rebase from starting -- only a change of a tracked one does.
        GitResult result = await _runner.RunAsync(new GitCommand
        {
            Arguments = ["status", "--porcelain=v1", "-z", "--untracked-files=no"],
            WorkingDirectory = repositoryPath,
            IsBackgroundRead = true,
        }, cancellationToken).ConfigureAwait(false);

        // A status that fails is counted as having changes, so the rebase is refused rather than
        // started on an unknown work-tree.
        return !result.Succeeded || result.StandardOutput.Length > 0;
    }

    private async Task<IReadOnlyList<string>> ReadConflictsAsync(string repositoryPath, CancellationToken cancellationToken)
    {
        GitResult result = await _runner.RunAsync(new GitCommand
        {
            Arguments = ["diff", "--name-only", "--diff-filter=U", "-z"],
            WorkingDirectory = repositoryPath,
            IsBackgroundRead = true,
        }, cancellationToken).ConfigureAwait(false);

        return result.Succeeded ? result.StandardOutputText.Split('\0', StringSplitOptions.RemoveEmptyEntries) : Array.Empty<string>();
    }

    private async Task<string?> GitPathAsync(string repositoryPath, string name, CancellationToken cancellationToken)
    {
        GitResult result = await _runner.RunAsync(new GitCommand
        {
            Arguments = ["rev-parse", "--git-path", name],
            WorkingDirectory = repositoryPath,
            IsBackgroundRead = true,
        }, cancellationToken).ConfigureAwait(false);

        // The path git prints can be relative to the working directory, so it is made absolute
        // against the repository path.
        return result.Succeeded ? Path.GetFullPath(result.StandardOutputText.Trim(), repositoryPath) : null;
    }

    private Task<string?> HelperDirectoryAsync(string repositoryPath, CancellationToken cancellationToken)
        => GitPathAsync(repositoryPath, HelperDirectoryName, cancellationToken);

    private static bool IsRevision(string? revision)
        => !string.IsNullOrWhiteSpace(revision) && !revision.StartsWith('-') && revision.AsSpan().IndexOfAny('\r', '\n', '\0') < 0;

    private static string? ReadLine(string path)
    {
        try
        {
            // Only the first line is read, trimmed. A missing file or an I/O error gives null.
            return File.Exists(path) ? File.ReadLines(path).FirstOrDefault()?.Trim() : null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// NumberStyles.None accepts only digits, with no sign or spaces. A missing or unreadable file
    /// gives 0.
    /// </summary>
    private static int ReadNumber(string path) => int.TryParse(ReadLine(path), NumberStyles.None, CultureInfo.InvariantCulture, out int value) ? value : 0;

    /// <summary>The lines of a stopped rebase's todo -- the steps the rebase will go on to take.</summary>
    private static List<GitRebaseTodoLine> ReadTodo(string path)
    {
        List<GitRebaseTodoLine> entries = new();

        try
        {
            foreach (string raw in File.Exists(path) ? File.ReadLines(path) : Array.Empty<string>())
            {
                string line = raw.Trim();

                if (line.Length == 0 || line[0] == '#')
                {
                    continue;
                }

                // A command that names no commit keeps its whole rest as its argument, the way git writes and reads it.
                string[] words = line.Split(' ', 3);
                // For these commands the argument is the rest of the line after the command word,
                // kept whole, for example an exec command line with its spaces.
                entries.Add(words[0] is "exec" or "label" or "reset" or "merge" or "break" or "b" or "x"
                    ? new GitRebaseTodoLine(words[0], string.Empty, line[words[0].Length..].Trim())
                    : new GitRebaseTodoLine(words[0], words.Length > 1 ? words[1] : string.Empty, words.Length > 2 ? words[2] : string.Empty));
            }
        }
        catch (IOException)
        {
            // No todo to read is an empty plan -- the stop's state then says only what was stopped and what conflicted.
        }

        return entries;
    }

    [LoggerMessage(EventId = 1820, EventName = "Git.RebaseStarting", Level = LogLevel.Information, Message = "Interactive rebase in {Path} onto {Upstream} with {EntryCount} plan entries")]
    private partial void LogStarting(string path, string upstream, int entryCount);

    [LoggerMessage(EventId = 1821, EventName = "Git.RebaseFinished", Level = LogLevel.Information, Message = "Rebase {Operation}: {Outcome} (stop reason {StopReason}, exit code {ExitCode})")]
    private partial void LogFinished(string operation, GitRebaseOutcome outcome, GitRebaseStopReason stopReason, int exitCode);

    [LoggerMessage(EventId = 1822, EventName = "Git.RebaseRefused", Level = LogLevel.Debug, Message = "Rebase refused: {Reason}")]
    private partial void LogRefused(string reason);

    [LoggerMessage(EventId = 1823, EventName = "Git.RebaseFailed", Level = LogLevel.Warning, Message = "Rebase {Operation} failed (exit code {ExitCode}): {StandardError}")]
    private partial void LogFailed(string operation, int exitCode, string standardError);

    [LoggerMessage(EventId = 1824, EventName = "Git.RebaseHelperFailed", Level = LogLevel.Warning, Message = "Helper files of the rebase in {Directory} could not be written")]
    private partial void LogHelperFailed(Exception exception, string directory);
}
