namespace Graft.Core.Git;

/// <summary>
/// Restores paths to their committed state, which is the whole of what "discard this file's changes" can mean.
/// </summary>
public sealed class GitRestorer
{
    private readonly GitProcessRunner _runner;

    public GitRestorer(GitProcessRunner runner)
    {
        ArgumentNullException.ThrowIfNull(runner);
        _runner = runner;
    }

    /// <summary>
    /// Restores each path, in both the index and the work tree, to its state at HEAD.
    /// </summary>
    public async Task<GitResult> RestoreFromHeadAsync(string repositoryPath, IReadOnlyList<string> paths, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);
        ArgumentNullException.ThrowIfNull(paths);
        // An empty list would leave restore with no pathspec after "--", which git rejects; a
        // blank entry is refused for the same reason.
        if (paths.Count == 0 || paths.Any(string.IsNullOrWhiteSpace))
        {
            throw new ArgumentException("Paths must not be empty.", nameof(paths));
        }

        // --literal-pathspecs makes every path a literal one, so none is read as a pattern.
        return await _runner.RunAsync(
            new GitCommand
            {
                Arguments = ["--literal-pathspecs", "restore", "--source=HEAD", "--staged", "--worktree", "--", .. paths],
                WorkingDirectory = repositoryPath,
            },
            cancellationToken).ConfigureAwait(false);
    }
}
