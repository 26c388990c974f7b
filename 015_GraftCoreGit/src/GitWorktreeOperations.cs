using Graft.Core.Text;
using System.Linq;
using Microsoft.Extensions.Logging;

namespace Graft.Core.Git;

/// <summary>
/// Adds and removes work trees.
/// <para>
/// Every mutation runs <c>git worktree</c> from the <i>repository</i> working tree. Target
/// paths given as relative are resolved against the repository, deliberately not against the
/// process working directory, so the arguments and the preflight check always agree.
/// </para>
/// </summary>
public sealed partial class GitWorktreeOperations
{
    private readonly GitProcessRunner _runner;
    private readonly GitWorktreeReader _reader;
    private readonly ILogger<GitWorktreeOperations> _logger;

    public GitWorktreeOperations(
        GitProcessRunner runner,
        GitWorktreeReader reader,
        ILogger<GitWorktreeOperations> logger)
    {
        ArgumentNullException.ThrowIfNull(runner);
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentNullException.ThrowIfNull(logger);

        _runner = runner;
        _reader = reader;
        _logger = logger;
    }

    /// <summary>
    /// Creates the work tree described by <paramref name="request"/>.
    /// </summary>
    public async Task<GitOperationResult> AddAsync(
        string repositoryPath,
        GitWorktreeAddRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);
        ArgumentNullException.ThrowIfNull(request);

        // Relative paths resolve against the repository, so "../wt" beside repository /src/repo
        // becomes /src/wt whatever the process directory is.
        string? target = ResolvePath(repositoryPath, request.Path);
        if (target is null)
            return Finish("add", new GitOperationResult(GitOperationStatus.InvalidPath, Texts.Get("Git.WorktreeOperations.73")));

        // Git refuses an existing non-empty directory, but a FILE and a populated directory are
        // worth a distinct, earlier message than letting it run.
        if (File.Exists(target)
            || Directory.Exists(target) && Directory.EnumerateFileSystemEntries(target).Any())
        {
            return Finish("add", new GitOperationResult(GitOperationStatus.PathExists, Texts.Get("Git.WorktreeOperations.74")));
        }

        // The start point is checked even for an existing branch, where it is never passed to Git,
        // so a bad value still fails the request.
        if (request.StartPoint is { } startPoint)
        {
            // Leading '-' would be read by Git as an option, so it is rejected without asking.
            bool validStart = startPoint.Length is not 0
                && !startPoint.StartsWith('-')
                && await RevisionExistsAsync(repositoryPath, startPoint + "^{commit}", cancellationToken)
                    .ConfigureAwait(false);
            if (!validStart)
            {
                return Finish(
                    "add",
                    new GitOperationResult(
                        GitOperationStatus.NotFound,
                        Texts.Format("Git.BranchOperations.12", startPoint)));
            }
        }

        var arguments = new List<string>(2) { "worktree", "add" };
        // A null branch always means detached; CreateBranch is then ignored.
        if (request.Branch is null)
        {
            arguments.Add("--detach");
        }
        else
        {
            // Validation runs only after the path and start point passed, so one request reports a
            // single problem.
            GitOperationResult? branchProblem = await ValidateBranchAsync(repositoryPath, request, cancellationToken)
                .ConfigureAwait(false);
            if (branchProblem is not null)
                return Finish("add", branchProblem);

            if (request.CreateBranch)
                arguments.AddRange(["-b", request.Branch]);
        }

        // Everything after "--" is a path, so a hostile location cannot become an option.
        arguments.Add("--");
        arguments.Add(target);
        // Git takes the existing branch as the commit-ish after the path; with -b or --detach the
        // start point goes there instead.
        if (request.Branch is not null && !request.CreateBranch)
            arguments.Add(request.Branch);
        else if (request.StartPoint is not null)
            arguments.Add(request.StartPoint);

        GitResult result = await RunAsync(repositoryPath, arguments, cancellationToken).ConfigureAwait(false);
        return Finish(
            "add",
            result.Succeeded
                ? GitOperationResult.Success
                : new GitOperationResult(GitOperationStatus.Failed, Texts.Get("Git.WorktreeOperations.75"), result.StandardError));
    }

    /// <summary>
    /// Removes a work tree.
    /// <para>
    /// Refused for the repository's main working tree and for the current one. A locked work
    /// tree is refused too, even with <paramref name="force"/>. Without <paramref name="force"/>,
    /// a work tree with changes — tracked or otherwise — is refused before Git's own check is
    /// even reached.
    /// </para>
    /// </summary>
    public async Task<GitOperationResult> RemoveAsync(
        string repositoryPath,
        string worktreePath,
        bool force,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);

        string? target = ResolvePath(repositoryPath, worktreePath);
        if (target is null)
            return Finish("remove", new GitOperationResult(GitOperationStatus.InvalidPath, Texts.Get("Git.WorktreeOperations.73")));

        // The listing is read once and reused both for the match and, below, for choosing where
        // Git runs.
        IReadOnlyList<GitWorktreeInfo> worktrees = await _reader.ReadAsync(repositoryPath, cancellationToken).ConfigureAwait(false);
        // Matches by normalised path so a target spelled differently from Git's listing still
        // finds its entry.
        GitWorktreeInfo? worktree = worktrees.FirstOrDefault(w => GitWorktreeReader.SamePath(w.Path, target));
        if (worktree is null)
            return Finish("remove", new GitOperationResult(GitOperationStatus.NotFound, Texts.Get("Git.WorktreeOperations.76")));

        // The main check runs first, so a main checkout that is also current reports the
        // main-checkout message.
        if (worktree.IsMain || worktree.IsCurrent)
        {
            return Finish(
                "remove",
                new GitOperationResult(
                    GitOperationStatus.NotAllowed,
                    worktree.IsMain
                        ? Texts.Get("Git.WorktreeOperations.77")
                        : Texts.Get("Git.WorktreeOperations.78")));
        }

        // Checked before force, so force never overrides a lock.
        if (worktree.IsLocked)
            return Finish("remove", new GitOperationResult(GitOperationStatus.Locked, Texts.Get("Git.WorktreeOperations.79")));

        // Checked here so that local changes get their own, explainable message.
        if (!force && !worktree.IsPrunable && Directory.Exists(worktree.Path))
        {
            GitResult status = await _runner.RunAsync(
                new GitCommand
                {
                    Arguments = ["status", "--porcelain=v2", "-z", "--untracked-files=all"],
                    WorkingDirectory = worktree.Path,
                    IsBackgroundRead = true,
                },
                cancellationToken).ConfigureAwait(false);
            if (!status.Succeeded)
            {
                return Finish(
                    "remove",
                    new GitOperationResult(GitOperationStatus.Failed, Texts.Get("Git.WorktreeOperations.80"), status.StandardError));
            }

            // Byte count, not text, is tested: empty porcelain output means a clean tree.
            if (status.StandardOutputBytes > 0)
            {
                return Finish(
                    "remove",
                    new GitOperationResult(
                        GitOperationStatus.BlockedByLocalChanges,
                        Texts.Get("Git.WorktreeOperations.81")));
            }
        }

        var arguments = new List<string>(2) { "worktree", "remove" };
        if (force)
            arguments.Add("--force");
        arguments.AddRange(["--", worktree.Path]);

        // Run from the first listed work tree, the main checkout, not from the one being removed.
        GitResult removal = await RunAsync(worktrees[0].Path, arguments, cancellationToken).ConfigureAwait(false);
        return Finish(
            "remove",
            removal.Succeeded
                ? GitOperationResult.Success
                : new GitOperationResult(GitOperationStatus.Failed, Texts.Get("Git.WorktreeOperations.82"), removal.StandardError));
    }

    /// <summary>Deletes administrative files left by work trees whose directories are gone.</summary>
    public async Task<GitOperationResult> PruneAsync(string repositoryPath, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);

        GitResult result = await RunAsync(repositoryPath, ["worktree", "prune"], cancellationToken)
            .ConfigureAwait(false);
        return Finish(
            "prune",
            result.Succeeded
                ? GitOperationResult.Success
                : new GitOperationResult(GitOperationStatus.Failed, Texts.Get("Git.WorktreeOperations.83"), result.StandardError));
    }

    /// <summary>
    /// Returns null for blank paths, a leading '-' or an embedded NUL, which every caller maps to
    /// InvalidPath.
    /// </summary>
    private static string? ResolvePath(string repositoryPath, string path)
    {
        // "--" already stops Git reading this as an option, but a leading '-' here would also
        // appear in Git's own error output, which is not where bad input should surface.
        return string.IsNullOrWhiteSpace(path) || path.StartsWith('-') || path.Contains('\0')
            ? null
            : Path.GetFullPath(path, repositoryPath);
    }

    private async Task<GitOperationResult?> ValidateBranchAsync(
        string repositoryPath,
        GitWorktreeAddRequest request,
        CancellationToken cancellationToken)
    {
        string branch = request.Branch!;
        // Empty and leading-dash names are rejected without starting Git; check-ref-format applies
        // Git's own branch-name rules.
        if (branch.Length is 0
            || branch[0] == '-'
            || !(await RunAsync(
                    repositoryPath,
                    ["check-ref-format", "--branch", branch],
                    cancellationToken).ConfigureAwait(false)).Succeeded)
        {
            return new GitOperationResult(GitOperationStatus.InvalidName, Texts.Get("Git.BranchOperations.10"));
        }

        // Only the full refs/heads/ form is checked, so a tag or remote ref of the same name does
        // not count as an existing branch.
        bool exists = await RevisionExistsAsync(repositoryPath, "refs/heads/" + branch, cancellationToken)
            .ConfigureAwait(false);
        // For a new branch, existence is the only remaining concern; returning null means valid.
        if (request.CreateBranch)
        {
            // Checking the ref first names the condition precisely.
            return exists ? new GitOperationResult(GitOperationStatus.AlreadyExists, Texts.Format("Git.BranchOperations.11", branch)) : null;
        }

        if (!exists)
            return new GitOperationResult(GitOperationStatus.NotFound, Texts.Format("Git.BranchOperations.9", branch));

        // Git forbids the same branch in two work trees; naming it here gives a clearer message.
        IReadOnlyList<GitWorktreeInfo> worktrees =
            await _reader.ReadAsync(repositoryPath, cancellationToken).ConfigureAwait(false);
        // Compares the short branch name exactly; detached and bare entries have a null Branch and
        // never match.
        return worktrees.Any(w => w.Branch == branch)
            ? new GitOperationResult(GitOperationStatus.BranchInUse, Texts.Format("Git.WorktreeOperations.84", branch))
            : null;
    }

    private async Task<bool> RevisionExistsAsync(string repositoryPath, string revision, CancellationToken cancellationToken)
    {
        GitResult result = await RunAsync(
            repositoryPath,
            ["rev-parse", "--verify", "--quiet", revision],
            cancellationToken).ConfigureAwait(false);
        // With --quiet a missing revision only gives a non-zero exit, so any failure, including a
        // Git error, counts as absent.
        return result.Succeeded;
    }
    
    private Task<GitResult> RunAsync(
        string workingDirectory,
        IReadOnlyList<string> arguments,
        CancellationToken cancellationToken)
    {
        return _runner.RunAsync(new GitCommand { Arguments = arguments, WorkingDirectory = workingDirectory }, cancellationToken);
    }

    /// <summary>
    /// Every public result passes through here so each outcome is logged once at Debug level, with
    /// null details logged as empty.
    /// </summary>
    private GitOperationResult Finish(string operation, GitOperationResult result)
    {
        LogOperation(operation, result.Status, result.Details ?? string.Empty);
        return result;
    }

    [LoggerMessage(
        EventId = 1785,
        EventName = "Git.WorktreeOperation",
        Level = LogLevel.Debug,
        Message = "Work tree operation {Operation}: {Status} {Details}")]
    private partial void LogOperation(string operation, GitOperationStatus status, string details);
}
