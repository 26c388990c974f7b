using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Graft.Core.Git;

/// <summary>
/// Refreshes the file stat information in the index of a worktree afterwards.
/// </summary>
public sealed partial class GitIndexRefresher
{
    private readonly GitProcessRunner _runner;
    private readonly ILogger<GitIndexRefresher> _logger;

    public GitIndexRefresher(GitProcessRunner runner, ILogger<GitIndexRefresher> logger)
    {
        ArgumentNullException.ThrowIfNull(runner);
        ArgumentNullException.ThrowIfNull(logger);
        _runner = runner;
        _logger = logger;
    }

    /// <summary>
    /// Updates the stat information in the index of the given work tree. Returns
    /// <see langword="false"/> when the index is currently locked by another git process.
    /// </summary>
    public async Task<bool> RefreshAsync(string workTreeRoot, string gitDirectory, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(workTreeRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(gitDirectory);

        // Another git process holds the index.
        if (File.Exists(Path.Combine(gitDirectory, "index.lock")))
        {
            LogSkipped(workTreeRoot);
            return false;
        }

        var started = Stopwatch.GetTimestamp();
        var result = await _runner.RunAsync(
                new GitCommand
                {
                    Arguments = ["update-index", "-q", "--refresh"],
                    WorkingDirectory = workTreeRoot,
                },
                cancellationToken)
            .ConfigureAwait(false);

        var elapsedMilliseconds = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
        // The exit code and duration are logged even on failure, which helps tell slow refreshes
        // from failing ones.
        LogRefreshed(workTreeRoot, result.ExitCode, elapsedMilliseconds);

        // False here can mean either a failed git run or, above, a held lock; callers cannot
        // distinguish the two.
        return result.Succeeded;
    }

    [LoggerMessage(
        EventId = 1980,
        EventName = "Git.IndexRefreshed",
        Level = LogLevel.Debug,
        Message = "Index stats of {WorkTree} refreshed (exit code {ExitCode}) in {ElapsedMs} ms")]
    private partial void LogRefreshed(string workTree, int exitCode, double elapsedMs);

    [LoggerMessage(
        EventId = 1981,
        EventName = "Git.IndexRefreshSkipped",
        Level = LogLevel.Debug,
        Message = "Index of {WorkTree} is locked by another git; the stat refresh is skipped")]
    private partial void LogSkipped(string workTree);
}
