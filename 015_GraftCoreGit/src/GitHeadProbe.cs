namespace Graft.Core.Git;

internal static class GitHeadProbe
{
    internal static async Task<bool> IsUnbornAsync(GitProcessRunner runner, string repositoryPath, CancellationToken cancellationToken)
    {
        // `--quiet` with `--verify` prints nothing on failure; exit 1 distinguishes “no commit named HEAD”
        // from a real error (exit 128) such as a corrupted repository.
        var command = new GitCommand
        {
            Arguments = new[] { "rev-parse", "--verify", "--quiet", "HEAD^{commit}" },
            WorkingDirectory = repositoryPath,
            IsBackgroundRead = true,
        };
        var result = await runner.RunAsync(command, cancellationToken).ConfigureAwait(false);
        // A timed-out run is never counted as unborn, even if its exit code reads 1.
        return result.ExitCode == 1 && !result.TimedOut;
    }
}
