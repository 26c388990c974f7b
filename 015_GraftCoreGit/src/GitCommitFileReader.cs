using System.Globalization;
using System.Text;
using Microsoft.Extensions.Logging;

namespace Graft.Core.Git;

/// <summary>Reads the files changed by a commit for the
/// commit log. It uses
/// <c>diff-tree -r</c> rather than <c>diff</c> because diff-tree
/// neither expands renames into add/delete pairs nor is affected by
/// user configuration <see cref="GitCommandSecurity"/> does not
/// already pin. For a merge commit it reads against the first
/// parent.</summary>
public sealed partial class GitCommitFileReader(GitProcessRunner runner, ILogger<GitCommitFileReader> logger)
{
    private readonly GitProcessRunner _runner = runner ?? throw new ArgumentNullException(nameof(runner));
    private readonly ILogger<GitCommitFileReader> _logger = logger ?? throw new ArgumentNullException(nameof(logger));

    /// <summary>
    /// Throws GitCommandFailedException when diff-tree fails; a failed line-count pass is not an
    /// error and leaves every file's counts unset.
    /// </summary>
    public async Task<IReadOnlyList<GitCommitFile>> ReadAsync(
        string repositoryPath,
        string commit,
        string? firstParent,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(commit);
        // Rejects revisions that would be read as options, since both revisions are passed before
        // the "--" separator.
        GitRevisions.ThrowIfOption(commit, nameof(commit));
        if (firstParent is not null)
        {
            GitRevisions.ThrowIfOption(firstParent, nameof(firstParent));
        }

        List<string> arguments =
        [
            "diff-tree",
            "--no-commit-id",
            "-r",
            "--name-status",
            "-z",
            "-M",
        ];
        // With no first parent, "--root" makes diff-tree list a root commit's files as additions
        // instead of printing nothing.
        if (firstParent is null)
        {
            arguments.Add("--root");
        }
        else
        {
            arguments.Add(firstParent);
        }

        arguments.Add(commit);
        // The trailing "--" ends the revisions, so nothing after them is taken as a path.
        arguments.Add("--");

        GitCommand command = new() { Arguments = arguments, WorkingDirectory = repositoryPath, IsBackgroundRead = true };
        GitResult result = await _runner.RunAsync(command, cancellationToken).ConfigureAwait(false);
        if (!result.Succeeded)
        {
            LogFailed(commit, result.ExitCode, result.TimedOut);
            throw new GitCommandFailedException(
                $"git diff-tree failed (exit code {result.ExitCode}{(result.TimedOut ? ", timed out" : string.Empty)}): {result.StandardError}",
                result);
        }

        List<GitCommitFile> files = Parse(result.StandardOutput.Span);

        // Line counts come from a second, cheap pass rather than
        // being folded into the first. A rename or copy is keyed
        // here by its destination path, which is what the commit
        // view shows; binary files carry no counts.
        arguments[arguments.IndexOf("--name-status")] = "--numstat";
        GitResult numstat = await _runner.RunAsync(command with { Arguments = arguments }, cancellationToken)
            .ConfigureAwait(false);
        if (numstat.Succeeded)
        {
            Dictionary<string, (int? Additions, int? Deletions)> byPath = ParseCounts(numstat.StandardOutput.Span);
            // Files the count pass did not report keep their null counts rather than zeros.
            files = files.Select(f => byPath.TryGetValue(f.Path, out (int? Additions, int? Deletions) counts)
                    ? f with { Additions = counts.Additions, Deletions = counts.Deletions }
                    : f)
                .ToList();
        }

        LogRead(commit, files.Count);
        return files;
    }

    /// <summary>Parses <c>diff-tree --numstat -z</c> output: lines
    /// of <c>additions&lt;TAB&gt;deletions&lt;TAB&gt;path</c>, where a
    /// rename contributes three NUL-separated fields (the last two
    /// carry the old and new path).</summary>
    internal static Dictionary<string, (int? Additions, int? Deletions)> ParseCounts(ReadOnlySpan<byte> output)
    {
        // NumberStyles.None rejects signs and whitespace, so the "-" git prints for a binary file
        // becomes null rather than zero.
        static int? Count(string text) =>
            int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out int value) ? value : null;
        string[] fields = Encoding.UTF8.GetString(output).Split('\0');
        Dictionary<string, (int?, int?)> result = new(StringComparer.Ordinal);
        for (int i = 0; i < fields.Length; i++)
        {
            string[] columns = fields[i].Split('\t');
            // Fields that are not three tab-separated columns, such as the separate old and new
            // paths of a rename, are skipped here.
            if (columns.Length != 3)
            {
                continue;
            }

            string path = columns[2];
            // For a rename "3\t1\t" with fields "old.cs" and "new.cs" after it, fields[i + 2] is
            // "new.cs", and the loop skips both path fields.
            if (path.Length == 0 && i + 2 < fields.Length)
            {
                // A rename: the old and new paths follow as fields of
                // their own; the destination is what the listing shows.
                path = fields[i + 2];
                i += 2;
            }

            // A later entry for the same path overwrites an earlier one.
            result[path] = (Count(columns[0]), Count(columns[1]));
        }

        return result;
    }

    /// <summary>Parses <c>diff-tree --name-status -z</c> output:
    /// NUL-separated <c>&lt;status&gt;&lt;NUL&gt;&lt;path&gt;&lt;NUL&gt;</c>
    /// records, with <c>&lt;old&gt;&lt;NUL&gt;&lt;new&gt;&lt;NUL&gt;</c>
    /// for a rename or copy.</summary>
    internal static List<GitCommitFile> Parse(ReadOnlySpan<byte> output)
    {
        // RemoveEmptyEntries drops the empty field left by the trailing NUL, and any empty output
        // gives an empty list.
        string[] fields = Encoding.UTF8.GetString(output).Split('\0', StringSplitOptions.RemoveEmptyEntries);
        List<GitCommitFile> files = [];
        for (int i = 0; i < fields.Length; i++)
        {
            // The post-increment moves i onto the first path, so the cases below read fields[i] as
            // that path.
            string status = fields[i++];
            // Copy and rename statuses carry a similarity score, as in "R100", so only the first
            // character is matched.
            switch (status[0])
            {
                case 'C':
                case 'R':
                    if (i + 1 >= fields.Length)
                    {
                        throw new InvalidDataException("A diff-tree rename record is incomplete.");
                    }

                    // A copy leaves the origin in place, so the
                    // commit resolves the new path like an addition.
                    files.Add(status[0] == 'R'
                        ? new GitCommitFile(GitChangeKind.Renamed, OldPath: fields[i], Path: fields[i + 1])
                        : new GitCommitFile(GitChangeKind.Added, Path: fields[i + 1]));
                    // Skips the destination path of the rename or copy; the loop's own increment
                    // then moves past it.
                    i++;
                    break;
                case 'A':
                case 'D':
                case 'M':
                case 'T':
                    if (i >= fields.Length)
                    {
                        throw new InvalidDataException("A diff-tree record has no path.");
                    }

                    files.Add(new GitCommitFile(
                        status[0] switch
                        {
                            'A' => GitChangeKind.Added,
                            'D' => GitChangeKind.Deleted,
                            'T' => GitChangeKind.TypeChanged,
                            _ => GitChangeKind.Modified,
                        },
                        Path: fields[i]));
                    break;
                default:
                    // Any other status, such as unmerged or unknown, stops the parse rather than
                    // being dropped silently.
                    throw new InvalidDataException($"Unknown diff-tree status '{status}'.");
            }
        }

        return files;
    }

    [LoggerMessage(EventId = 1850, EventName = "Git.CommitFilesRead", Level = LogLevel.Debug, Message = "Files of commit {Commit} read: {Count} files")]
    private partial void LogRead(string commit, int count);

    [LoggerMessage(EventId = 1851, EventName = "Git.CommitFilesFailed", Level = LogLevel.Error, Message = "Reading the files of commit {Commit} failed (exit code {ExitCode}, timed out {TimedOut})")]
    private partial void LogFailed(string commit, int exitCode, bool timedOut);
}
