using System.Text;

namespace Graft.Core.Git;

/// <summary>Every git probe required by the remote change and upload detection.</summary>
internal static class GitRepositoryProbe
{
    internal static Task<string?> ResolveCommitAsync(
        GitProcessRunner runner,
        string repositoryPath,
        string revision,
        CancellationToken cancellationToken)
        => new GitRevisionResolver(runner).ResolveCommitAsync(repositoryPath, revision, cancellationToken);

    /// <summary>The object a ref, tag, or HEAD names, or null when it names nothing.</summary>
    internal static async Task<string?> ReadHashAsync(
        GitProcessRunner runner,
        string repositoryPath,
        string name,
        CancellationToken cancellationToken)
    {
        // --verify --quiet makes a name that resolves to nothing fail with no output instead of
        // echoing the name back, so empty or failed output means null.
        GitResult result = await RunAsync(runner, repositoryPath, ["rev-parse", "--verify", "--quiet", name], cancellationToken).ConfigureAwait(false);
        var hash = result.StandardOutputText.Trim();
        return result.Succeeded && hash.Length > 0 ? hash : null;
    }

    /// <summary>Whether the name still resolves to an object.</summary>
    internal static async Task<bool> ExistsAsync(
        GitProcessRunner runner,
        string repositoryPath,
        string name,
        CancellationToken cancellationToken)
        => await ReadHashAsync(runner, repositoryPath, name, cancellationToken).ConfigureAwait(false) is not null;

    /// <summary>Whether the name is an acceptable ref name at all, independent of the remote.</summary>
    internal static async Task<bool> IsValidRefNameAsync(
        GitProcessRunner runner,
        string repositoryPath,
        string fullRefName,
        CancellationToken cancellationToken)
    {
        GitResult result = await RunAsync(runner, repositoryPath, ["check-ref-format", fullRefName], cancellationToken).ConfigureAwait(false);
        return result.Succeeded;
    }

    /// <summary>The short name of the current branch, or null when HEAD is detached.</summary>
    internal static async Task<string?> ReadCurrentBranchAsync(GitProcessRunner runner, string repositoryPath, CancellationToken cancellationToken)
    {
        // --quiet makes a detached HEAD fail silently rather than print an error; failure of any
        // kind is reported as null, not only detachment.
        GitResult result = await RunAsync(runner, repositoryPath, ["symbolic-ref", "--quiet", "--short", "HEAD"], cancellationToken).ConfigureAwait(false);
        return result.Succeeded ? result.StandardOutputText.Trim() : null;
    }

    /// <summary>The paths still recorded as paths part of an unresolved merge, in index stage order, with duplicates removed.</summary>
    internal static async Task<IReadOnlyList<string>> ReadUnmergedPathsAsync(GitProcessRunner runner, string repositoryPath, CancellationToken cancellationToken)
    {
        // -z keeps paths with tabs, newlines or quoting-worthy characters verbatim; a failed
        // listing yields an empty list, not an exception.
        GitResult result = await RunAsync(runner, repositoryPath, ["ls-files", "--unmerged", "-z"], cancellationToken, background: true).ConfigureAwait(false);
        if (!result.Succeeded)
        {
            return [];
        }

        var paths = new List<string>();
        foreach (var record in Encoding.UTF8.GetString(result.StandardOutput.Span).Split('\0', StringSplitOptions.RemoveEmptyEntries))
        {
            var tab = record.IndexOf('\t', StringComparison.Ordinal);
            // Each record is "mode hash stage<TAB>path"; everything after the first tab is the
            // path, since the path itself may contain tabs.
            var path = tab < 0 ? record : record[(tab + 1)..];
            // A conflicted path appears once per stage in adjacent records, so comparing with the
            // last added path is enough to drop repeats, for example stages 1, 2 and 3 of a.txt
            // give one a.txt.
            if (paths.Count == 0 || paths[^1] != path)
            {
                paths.Add(path);
            }
        }

        return paths;
    }

    /// <summary>Whether the work tree differs from HEAD in a file git tracks, including whether a merge is unresolved.</summary>
    internal static async Task<bool> HasTrackedChangesAsync(GitProcessRunner runner, string repositoryPath, CancellationToken cancellationToken)
    {
        GitResult result = await RunAsync(
            runner,
            repositoryPath,
            ["status", "--porcelain", "-z", "--untracked-files=no"],
            cancellationToken,
            background: true).ConfigureAwait(false);

        // With untracked files excluded, any output at all means a tracked change or an unmerged
        // entry; a failed status counts as no changes.
        return result.Succeeded && result.StandardOutput.Length > 0;
    }

    internal static async Task<IReadOnlyList<string>> ListRemotesAsync(GitProcessRunner runner, string repositoryPath, CancellationToken cancellationToken)
    {
        GitResult result = await RunAsync(runner, repositoryPath, ["remote"], cancellationToken, background: true).ConfigureAwait(false);
        return !result.Succeeded
            ? []
            : [.. result.StandardOutputText.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)];
    }

    internal static Task<GitResult> RunAsync(GitProcessRunner runner, string repositoryPath, IReadOnlyList<string> arguments, CancellationToken cancellationToken, bool background = false)
        => runner.RunAsync(new GitCommand
        {
            Arguments = arguments,
            WorkingDirectory = repositoryPath,
            IsBackgroundRead = background,
        }, cancellationToken);

    /// <summary>False for anything git would treat as one of its own options, which a ref or tag name must never do.</summary>
    internal static bool IsPlainPath(string path) => path.Length > 0 && !path.StartsWith('-') && path.AsSpan().IndexOfAny('\r', '\n', '\0') < 0;
}
