using System.Text;

namespace Graft.Core.Git;

/// <summary>
/// Reads git attributes for a path via <c>git check-attr -z ATTR -- PATH</c> and exposes typed
/// helpers for the ones Graft cares about.
/// </summary>
public sealed class GitAttributeReader
{
    private readonly GitProcessRunner _runner;

    /// <summary>Wraps <paramref name="runner"/> for running <c>git check-attr</c> for each query.</summary>
    public GitAttributeReader(GitProcessRunner runner)
    {
        // Validated here so a null runner fails at construction instead of on the first query.
        ArgumentNullException.ThrowIfNull(runner);
        _runner = runner;
    }

    /// <summary>
    /// Returns the value of <paramref name="attribute"/> for <paramref name="relativePath"/>, or
    /// <c>null</c> for unset or unspecified values. The repository working directory
    /// must be a valid git repository.
    /// </summary>
    public async Task<string?> ReadAsync(
        string repositoryPath,
        string relativePath,
        string attribute,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);

        var command = new GitCommand
        {
            Arguments = ["check-attr", "-z", attribute, "--", relativePath.Replace('\\', '/')],
            WorkingDirectory = repositoryPath,
            IsBackgroundRead = true,
        };

        var result = await _runner.RunAsync(command, cancellationToken).ConfigureAwait(false);
        if (!result.Succeeded)
        {
            // A failing exit code throws rather than returning null, so a missing repository isn't
            // mistaken for an absent attribute.
            throw new GitCommandFailedException(
                $"git check-attr failed (exit code {result.ExitCode}): {result.StandardError}", result);
        }

        // The output may hold several triples or a trailing empty token; only the first record's
        // value is read, so at least three tokens are needed before indexing.
        var tokens = Encoding.UTF8.GetString(result.StandardOutput.Span).Split('\0');

        // Output is record triples: path \0 attribute \0 value \0. Value is "set", "unset", "unspecified", or literal text.
        var value = tokens.Length >= 3 ? tokens[2] : null;

        // Both "unset" and "unspecified" collapse to null, so callers can't tell an explicitly
        // unset attribute from one never mentioned.
        return value is null or "unspecified" or "unset" ? null : value;
    }

    /// <summary>True when the <c>lockable</c> attribute is <c>set</c> on <paramref name="relativePath"/>.</summary>
    public async Task<bool> IsLockableAsync(string repositoryPath, string relativePath, CancellationToken cancellationToken)
        => (await ReadAsync(repositoryPath, relativePath, "lockable", cancellationToken).ConfigureAwait(false)) == "set";

    /// <summary>True when the <c>filter</c> attribute is <c>lfs</c> on <paramref name="relativePath"/>.</summary>
    public async Task<bool> IsLfsAsync(string repositoryPath, string relativePath, CancellationToken cancellationToken)
        => (await ReadAsync(repositoryPath, relativePath, "filter", cancellationToken).ConfigureAwait(false)) == "lfs";
}
