using Microsoft.Extensions.Logging;

namespace Graft.Core.Git;

/// <summary>
/// Reads the work trees of a repository with the installed <c>git</c>, as the read-only port counterpart of
/// <see cref="GitStatusReader" />: <c>git worktree list --porcelain -z</c> gives the list, and a
/// <c>git rev-parse --show-toplevel</c> from the repository path the work tree the path belongs to (the one
/// whose directory the caller stands in), which is flagged in the result.
/// </summary>
public sealed partial class GitWorktreeReader
{
    private readonly GitProcessRunner _runner;
    private readonly ILogger<GitWorktreeReader> _logger;

    public GitWorktreeReader(GitProcessRunner runner, ILogger<GitWorktreeReader> logger)
    {
        ArgumentNullException.ThrowIfNull(runner);
        ArgumentNullException.ThrowIfNull(logger);

        _runner = runner;
        _logger = logger;
    }

    /// <summary>
    /// Reads <paramref name="repositoryPath" />' work trees, the main one first.
    /// </summary>
    /// <param name="repositoryPath">Path of the repository; the git options resolve it to a work tree or a bare one.</param>
    /// <param name="cancellationToken">A cancellation token; a cancelled process run raises
    /// <see cref="OperationCanceledException" />.</param>
    /// <returns>The work trees.</returns>
    /// <exception cref="GitCommandFailedException"><c>git worktree list</c> failed.</exception>
    public async Task<IReadOnlyList<GitWorktreeInfo>> ReadAsync(
        string repositoryPath, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);
        var started = System.Diagnostics.Stopwatch.GetTimestamp();

        // The list is read first; its failure is fatal and throws before the top-level lookup
        // runs.
        var listed = await _runner.RunAsync(new GitCommand
        {
            Arguments = ["worktree", "list", "--porcelain", "-z"],
            WorkingDirectory = repositoryPath,
            IsBackgroundRead = true
        }, cancellationToken).ConfigureAwait(false);

        if (!listed.Succeeded)
        {
            LogFailed(repositoryPath, listed.ExitCode, listed.TimedOut);
            throw new GitCommandFailedException(
                $"git worktree list failed (exit code {listed.ExitCode}): {listed.StandardError}", listed);
        }

        // This call may fail, for example from a bare repository with no work tree; then no entry
        // is flagged current.
        var top = await _runner.RunAsync(new GitCommand
        {
            Arguments = ["rev-parse", "--show-toplevel"],
            WorkingDirectory = repositoryPath,
            IsBackgroundRead = true
        }, cancellationToken).ConfigureAwait(false);

        // Trimmed because rev-parse ends its output with a newline that would defeat the path
        // comparison.
        var current = top.Succeeded ? top.StandardOutputText.Trim() : null;
        var worktrees = GitWorktreeParser.Parse(listed.StandardOutputText);

        // Without a current path the parsed list is returned as is, with IsCurrent false on every
        // entry.
        IReadOnlyList<GitWorktreeInfo> result = current is null
            ? worktrees
            : [.. worktrees.Select(w => w with { IsCurrent = SamePath(w.Path, current) })];

        // Elapsed time covers both git runs and the parse.
        var elapsedMs = System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalMilliseconds;
        LogRead(repositoryPath, result.Count, elapsedMs);
        return result;
    }

    // Paths handled by git are canonicalized onto the host's spelling (8.3 short names on Windows,
    // the /private symlink on macOS) before they are compared.
    internal static bool SamePath(string a, string b) => CanonicalPath.Same(a, b);

    [LoggerMessage(EventId = 1780, EventName = "Git.WorktreesRead", Level = LogLevel.Debug,
        Message = "Work trees of {RepositoryPath}: {Count}, {ElapsedMs} ms")]
    private partial void LogRead(string repositoryPath, int count, double elapsedMs);

    [LoggerMessage(EventId = 1781, EventName = "Git.WorktreesFailed", Level = LogLevel.Error,
        Message = "Listing the work trees of {RepositoryPath} failed (exit code {ExitCode}, timed out {TimedOut})")]
    private partial void LogFailed(string repositoryPath, int exitCode, bool timedOut);
}
