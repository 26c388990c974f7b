using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.Extensions.Logging;

namespace Graft.Core.Git;

/// <summary>
/// Reads the repository's stash entries and the files a stash holds.
///
/// The entries come from 'git stash list'. Each entry's files are a
/// first-parent diff of the stash commit (its work tree against its base).
/// A stash kept with -u/--all also adds the files in its untracked-files
/// commit.
/// </summary>
public sealed partial class GitStashReader
{
    /// <summary>
    /// The US control character (0x1F) the stash format separates its fields
    /// with. No visible separator can serve: a commit subject may itself
    /// contain it, and only control characters can be told apart reliably.
    /// </summary>
    private const char FieldSeparator = '\u001F';

    private readonly GitProcessRunner _runner;
    private readonly ILogger<GitStashReader> _logger;

    public GitStashReader(GitProcessRunner runner, ILogger<GitStashReader> logger)
    {
        ArgumentNullException.ThrowIfNull(runner);
        ArgumentNullException.ThrowIfNull(logger);

        _runner = runner;
        _logger = logger;
    }

    /// <summary>
    /// Reads the stash list, newest first, as 'git stash list' prints it. An
    /// empty list is an empty stash, not an error.
    /// </summary>
    public async Task<IReadOnlyList<GitStashEntry>> ListAsync(string repositoryPath, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);

        // The format puts hash, reflog subject, ISO 8601 committer date and space-separated
        // parents in one record, split by the US character that %x1f emits.
        var result = await GitRepositoryProbe
            .RunAsync(_runner, repositoryPath, ["stash", "list", "-z", "--format=%H%x1f%gs%x1f%cI%x1f%P"], cancellationToken, true)
            .ConfigureAwait(false);

        if (!result.Succeeded)
        {
            LogFailed("list", result.ExitCode);
            throw new GitCommandFailedException($"git stash list failed (exit code {result.ExitCode}): {result.StandardError}", result);
        }

        var entries = new List<GitStashEntry>();
        // With -z each record ends in NUL, so splitting leaves a trailing empty piece that
        // RemoveEmptyEntries drops; an empty stash yields no records and an empty list.
        foreach (var record in Encoding.UTF8.GetString(result.StandardOutput.Span).Split('\0', StringSplitOptions.RemoveEmptyEntries))
        {
            // The index is the record's position, so the first record is 0, matching stash@{0}; a
            // leading newline left between records is trimmed so the hash field starts clean.
            entries.Add(ParseRecord(entries.Count, record.TrimStart('\n')));
        }

        LogListed(entries.Count);
        return entries;
    }

    /// <summary>
    /// Reads the files a stash holds: what its work tree changed in it, then
    /// (for a stash kept with -u/--all) the files that were untracked.
    /// </summary>
    public async Task<IReadOnlyList<GitStashFile>> ReadFilesAsync(string repositoryPath, string stashHash, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(stashHash);
        GitRevisions.ThrowIfOption(stashHash, nameof(stashHash));

        // The stash is diffed against its base (its first parent), which
        // shows what its work tree changed.
        var result = await GitRepositoryProbe
            .RunAsync(_runner, repositoryPath, ["diff-tree", "--no-commit-id", "-r", "--name-status", "-z", "-M", $"{stashHash}^1", stashHash, "--"], cancellationToken, true)
            .ConfigureAwait(false);

        if (!result.Succeeded)
        {
            LogFailed("files", result.ExitCode);
            throw new GitCommandFailedException($"git diff-tree failed (exit code {result.ExitCode}): {result.StandardError}", result);
        }

        var files = GitCommitFileReader.Parse(result.StandardOutput.Span)
            .Select(f => new GitStashFile(f, IsUntracked: false))
            .ToList();

        // Only a stash kept with -u/--all has an untracked-files commit, as
        // its third parent; without one the work tree is all there is.
        if (await GitRepositoryProbe.ExistsAsync(_runner, repositoryPath, $"{stashHash}^3", cancellationToken).ConfigureAwait(false))
        {
            var untracked = await GitRepositoryProbe
                .RunAsync(_runner, repositoryPath, ["ls-tree", "-r", "-z", "--name-only", $"{stashHash}^3", "--"], cancellationToken, true)
                .ConfigureAwait(false);

            if (!untracked.Succeeded)
            {
                LogFailed("untracked files", untracked.ExitCode);
                throw new GitCommandFailedException($"git ls-tree failed (exit code {untracked.ExitCode}): {untracked.StandardError}", untracked);
            }

            // Untracked files are listed as Added with no old path, since the untracked commit has
            // no base to diff against.
            files.AddRange(Encoding.UTF8.GetString(untracked.StandardOutput.Span)
                .Split('\0', StringSplitOptions.RemoveEmptyEntries)
                .Select(p => new GitStashFile(new GitCommitFile(GitChangeKind.Added, p, null), IsUntracked: true)));
        }

        LogFilesRead(files.Count);
        return files;
    }

    /// <summary>Reads one NUL-terminated record of the stash list.</summary>
    internal static GitStashEntry ParseRecord(int index, string record)
    {
        var fields = record.Split(FieldSeparator);

        // The parents field may be missing: a stash may have no parents at all.
        if (fields.Length is not (3 or 4))
        {
            throw new InvalidDataException($"A stash list record has {fields.Length} fields instead of 4.");
        }

        var (branchName, message) = ParseSubject(fields[1]);

        // Only the hash is trimmed; the date is parsed as ISO 8601 in the invariant culture and
        // throws FormatException on anything else.
        return new GitStashEntry(
            index,
            fields[0].Trim(),
            branchName,
            message,
            DateTimeOffset.Parse(fields[2], CultureInfo.InvariantCulture, DateTimeStyles.None),
            fields.Length == 4 ? fields[3].Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() : null);
    }

    /// <summary>
    /// Splits a stash's reflog subject into the branch it was made on (unless
    /// run off it) and the message a git stash store received.
    /// </summary>
    internal static (string? BranchName, string Message) ParseSubject(string subject)
    {
        // "On main: fix" gives branch "main" and message "fix"; "WIP on main: abc123 msg" gives
        // branch "main" with the whole subject kept as message, since that subject is made by git
        // rather than typed.
        var rest = subject.StartsWith("On ", StringComparison.Ordinal)
            ? subject["On ".Length..]
            : subject.StartsWith("WIP on ", StringComparison.Ordinal)
                ? subject["WIP on ".Length..]
                : null;

        var separator = rest?.IndexOf(": ", StringComparison.Ordinal) ?? -1;

        // A separator at 0 would leave an empty branch name, so that subject is returned whole
        // with no branch.
        if (rest is null || separator <= 0)
        {
            return (null, subject);
        }

        var branch = rest[..separator];
        var message = subject.StartsWith("On ", StringComparison.Ordinal) ? rest[(separator + 2)..] : subject;

        // "(no branch)" is the detached-HEAD spelling, reported as no branch.
        return (branch is "(no branch)" ? null : branch, message);
    }

    [LoggerMessage(EventId = 1900, EventName = "Git.StashListed", Level = LogLevel.Debug, Message = "Stash list read: {Count} entries")]
    private partial void LogListed(int count);

    [LoggerMessage(EventId = 1901, EventName = "Git.StashFilesRead", Level = LogLevel.Debug, Message = "Stash files read: {Count} files")]
    private partial void LogFilesRead(int count);

    [LoggerMessage(EventId = 1902, EventName = "Git.StashReadFailed", Level = LogLevel.Error, Message = "Reading the stash ({What}) failed (exit code {ExitCode})")]
    private partial void LogFailed(string what, int exitCode);
}
