/*
 * Runs git merge-base for two revisions in a repository. It returns the trimmed hash that git
 * prints, returns null when there is no common ancestor, and throws GitCommandFailedException on
 * any other failure.
 */
namespace Graft.Core.Git;

/// <summary>Finds the nearest common ancestor of two revisions.</summary>
public sealed class GitMergeBaseReader(GitProcessRunner runner)
{
    private readonly GitProcessRunner _runner = runner ?? throw new ArgumentNullException(nameof(runner));

    /// <summary>Returns null when the revisions have no merge base.</summary>
    public async Task<string?> ReadAsync(string repositoryPath, string left, string right, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);
        GitRevisions.ThrowIfOption(left, nameof(left));
        GitRevisions.ThrowIfOption(right, nameof(right));

        var result = await _runner.RunAsync(new GitCommand { Arguments = ["merge-base", left, right], WorkingDirectory = repositoryPath, IsBackgroundRead = true }, cancellationToken).ConfigureAwait(false);
        // Exit code 1 with empty output and no timeout is read as no common ancestor. Any other
        // failure throws below.
        if (result.ExitCode == 1 && result.StandardOutput.IsEmpty && !result.TimedOut)
            return null;
        if (!result.Succeeded)
            throw new GitCommandFailedException("git merge-base failed.", result);

        return result.StandardOutputText.Trim();
    }
}
