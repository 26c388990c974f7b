namespace Graft.Core.Git;

using System.Text;

/// <summary>The collapsed set of fully-ignored folders for one work tree.</summary>
/// <remarks>
/// <para>
/// One <c>git ls-files --others --ignored --exclude-standard --directory -z</c> reports the
/// fully-ignored folders as trailing-slash directory entries, with exactly Git's
/// <c>.gitignore</c> semantics: a directory is reported whole, without descending, when
/// everything beneath it is ignored.
/// </para>
/// <para>
/// A second pass classifies every candidate through
/// <c>git check-ignore --no-index -z --</c>, given each folder's relative path, and keeps only
/// those that git reports as ignored. A timeout or an exit code above 1 is a failure. The
/// answer comes from git's matcher rather than a second interpretation of the ignore files;
/// <c>--no-index</c> keeps the lookup to the ignore rules, since a candidate can be tracked
/// despite matching a pattern.
/// </para>
/// </remarks>
internal sealed class RepositoryIgnoreList
{
    private static readonly string[] _arguments =
    [
        "ls-files", "--others", "--ignored", "--exclude-standard", "--directory", "-z",
    ];

    /// <summary>
    /// Windows and macOS file systems are case-insensitive by default, so folder lookups there
    /// ignore case; elsewhere case must match.
    /// </summary>
    private static readonly StringComparison _comparison =
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

    /// <summary>
    /// Kept in step with _comparison so every set built here matches paths the same way.
    /// </summary>
    private static readonly StringComparer _comparer =
        _comparison == StringComparison.OrdinalIgnoreCase
            ? StringComparer.OrdinalIgnoreCase
            : StringComparer.Ordinal;

    private readonly string _root;
    private readonly HashSet<string> _folders;

    private RepositoryIgnoreList(string root, HashSet<string> folders)
    {
        _root = root;
        _folders = folders;
    }

    public int Count => _folders.Count;

    /// <summary>True when <paramref name="fullPath" /> is one of the fully-ignored folders.</summary>
    /// <remarks>A candidate inside an ignored folder is covered by its ancestor.</remarks>
    public bool Contains(string fullPath)
    {
        // Climbs from the path toward the root, so a path anywhere beneath a listed folder counts
        // as contained.
        string current = Path.TrimEndingDirectorySeparator(Path.GetFullPath(fullPath));
        // Stops before reaching the root itself, so the work tree root is never reported as
        // ignored, nor is any path outside it.
        while (current.Length > _root.Length)
        {
            if (_folders.Contains(current))
            {
                return true;
            }

            // Null means a file-system root was reached without passing through a listed folder.
            string? parent = Path.GetDirectoryName(current);
            if (parent is null)
            {
                return false;
            }

            current = parent;
        }

        return false;
    }

    public static async Task<RepositoryIgnoreList> ReadAsync(GitProcessRunner runner, string workTreeRoot,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(runner);
        ArgumentException.ThrowIfNullOrWhiteSpace(workTreeRoot);

        string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(workTreeRoot));
        RepositoryIgnoreList collapsed = await ReadCollapsedAsync(runner, root, cancellationToken).ConfigureAwait(false);
        // With no candidates, the check-ignore pass is skipped; it would have no pathspecs to
        // pass.
        if (collapsed.Count == 0)
        {
            return collapsed;
        }

        return await KeepWhollyIgnoredAsync(runner, collapsed, cancellationToken).ConfigureAwait(false);
    }

    internal static RepositoryIgnoreList Parse(string workTreeRoot, ReadOnlySpan<byte> output)
    {
        string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(workTreeRoot));
        HashSet<string> folders = new(_comparer);

        // The output is NUL-separated because of -z, so names containing newlines or spaces arrive
        // intact.
        foreach (string entry in Encoding.UTF8.GetString(output).Split('\0', StringSplitOptions.RemoveEmptyEntries))
        {
            // Only directory entries end in '/'; files and a bare "/" entry are skipped.
            if (!entry.EndsWith('/') || entry.Length == 1)
            {
                continue;
            }

            // For example, "bin/Debug/" becomes "bin\Debug" on Windows before it is joined to the
            // root.
            string relative = entry[..^1].Replace('/', Path.DirectorySeparatorChar);
            folders.Add(Path.GetFullPath(Path.Combine(root, relative)));
        }

        return new RepositoryIgnoreList(root, folders);
    }

    private static async Task<RepositoryIgnoreList> ReadCollapsedAsync(GitProcessRunner runner, string root,
        CancellationToken cancellationToken)
    {
        GitCommand command = new()
        {
            Arguments = _arguments,
            WorkingDirectory = root,
            IsBackgroundRead = true,
        };

        GitResult result = await runner.RunAsync(command, cancellationToken).ConfigureAwait(false);
        if (!result.Succeeded)
        {
            throw new GitCommandFailedException(
                result.TimedOut
                    ? $"git ls-files timed out in '{root}'."
                    : $"git ls-files failed with exit code {result.ExitCode} in '{root}': {result.StandardError}",
                result);
        }

        return Parse(root, result.StandardOutput.Span);
    }

    private static async Task<RepositoryIgnoreList> KeepWhollyIgnoredAsync(GitProcessRunner runner,
        RepositoryIgnoreList collapsed, CancellationToken cancellationToken)
    {
        (string Full, string Relative)[] candidates = collapsed._folders
            .Select(folder =>
                (Full: folder, Relative: Path.GetRelativePath(collapsed._root, folder)
                    .Replace(Path.DirectorySeparatorChar, '/')))
            .ToArray();

        string[] pathspecs = candidates.Select(candidate => candidate.Relative).ToArray();
        GitCommand command = new()
        {
            Arguments = ["check-ignore", "--no-index", "-z", "--", .. pathspecs],
            WorkingDirectory = collapsed._root,
            IsBackgroundRead = true,
        };

        GitResult result = await runner.RunAsync(command, cancellationToken).ConfigureAwait(false);
        // Exit code 1 means none of the paths are ignored, which is a normal result and yields an
        // empty list.
        if (result.TimedOut || result.ExitCode > 1)
        {
            throw new GitCommandFailedException(
                result.TimedOut
                    ? $"git check-ignore timed out in '{collapsed._root}'."
                    : $"git check-ignore failed with exit code {result.ExitCode} in '{collapsed._root}': {result.StandardError}",
                result);
        }

        HashSet<string> ignored = new(_comparer);
        foreach (string line in Encoding.UTF8.GetString(result.StandardOutput.Span).Split('\0', StringSplitOptions.RemoveEmptyEntries))
        {
            // Output is NUL-separated because of -z, so paths arrive verbatim and unquoted.
            ignored.Add(line);
        }

        HashSet<string> retained = new(_comparer);
        foreach ((string Full, string Relative) candidate in candidates)
        {
            // Candidates that git does not echo back are dropped from the result.
            if (ignored.Contains(candidate.Relative))
            {
                retained.Add(candidate.Full);
            }
        }

        return new RepositoryIgnoreList(collapsed._root, retained);
    }
}
