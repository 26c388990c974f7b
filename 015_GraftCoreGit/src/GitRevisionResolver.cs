namespace Graft.Core.Git;

/// <summary>
/// Reads the small set of repository facts Graft needs to compare and open commits.
/// </summary>
public sealed class GitRevisionResolver
{
    private readonly GitProcessRunner _runner;

    public GitRevisionResolver(GitProcessRunner runner)
    {
        ArgumentNullException.ThrowIfNull(runner);
        _runner = runner;
    }

    /// <summary>
    /// Resolves a user-supplied commit-ish to its object ID, or <see langword="null"/> when it does not name an existing commit.
    /// Leading dashes are rejected before the endpoint is passed to git.
    /// </summary>
    public async Task<string?> ResolveCommitAsync(string repositoryPath, string revision, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);
        ArgumentNullException.ThrowIfNull(revision);

        // Empty input, a leading dash, or a CR, LF or NUL character returns null without starting
        // git. A dash would read as an option, and a line break or NUL could split the single
        // output line this method trims and returns.
        if (revision.Length == 0 || revision.StartsWith('-') || revision.AsSpan().IndexOfAny('\r', '\n', '\0') >= 0)
        {
            return null;
        }

        // Peel to the COMMIT, never to the tree. Without `^{commit}` a tree id would resolve
        // too, and a tree cannot be passed as a diff endpoint — the comparison could then
        // never legitimately open. `--end-of-options` still keeps the revision from reading
        // as an option, and `--verify` turns an unknown name into an outcome rather than an
        // error line.
        var result = await _runner.RunAsync(
            new GitCommand
            {
                Arguments = ["rev-parse", "--verify", "--quiet", "--end-of-options", revision + "^{commit}"],
                WorkingDirectory = repositoryPath,
                IsBackgroundRead = true,
            },
            cancellationToken).ConfigureAwait(false);

        // Trim drops the newline rev-parse appends. Output that is empty or comes from a failed or
        // timed-out run returns null, never an empty id.
        var value = result.StandardOutputText.Trim();
        return result.Succeeded && value.Length > 0 ? value : null;
    }
}
