/*
 * Lists the commits along first-parent history that changed one path, following renames, up to
 * maxCount, and records the path's name in each. ReadAsync runs git log with a format that opens
 * each record with 0x1E and ends each header field with a NUL. Parse splits that text into
 * GitPathRevision records, and the count is logged at debug level.
 */
using System.Globalization;

using Microsoft.Extensions.Logging;

namespace Graft.Core.Git;

/// <summary>Reads a bounded first-parent path history.</summary>
public sealed partial class GitPathRevisionsReader(GitProcessRunner runner, ILogger<GitPathRevisionsReader> logger)
{
    private const char RecordSeparator = '\x1e';

    private readonly GitProcessRunner _runner = runner ?? throw new ArgumentNullException(nameof(runner));
    private readonly ILogger<GitPathRevisionsReader> _logger = logger ?? throw new ArgumentNullException(nameof(logger));

    /// <summary>Follows renames while tracking the current path.</summary>
    public async Task<IReadOnlyList<GitPathRevision>> ReadAsync(string repositoryPath, string revision, string path, int maxCount, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(revision);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxCount, 1);
        // A leading '-' is rejected so the revision cannot be read as an option, and the path
        // follows "--" so it is always taken as a path.
        if (revision.StartsWith('-'))
            throw new ArgumentException("The revision must not start with '-'.", nameof(revision));

        var result = await _runner.RunAsync(new GitCommand
        {
            Arguments = ["log", "--follow", "--first-parent", "--name-status", "-z", "--encoding=UTF-8", "--no-show-signature",
                "--max-count=" + maxCount.ToString(CultureInfo.InvariantCulture), "--format=%x1e%H%x00%P%x00%an%x00%aI%x00%s%x00", revision, "--", path],
            WorkingDirectory = repositoryPath,
            IsBackgroundRead = true,
        }, cancellationToken).ConfigureAwait(false);
        if (!result.Succeeded)
            throw new GitCommandFailedException("git log --follow failed.", result);

        var revisions = Parse(result.StandardOutputText);
        LogRead(path, revisions.Count);
        return revisions;
    }

    internal static List<GitPathRevision> Parse(string output)
    {
        List<GitPathRevision> revisions = [];
        foreach (var record in output.Split(RecordSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            // Fields 0 to 4 are hash, parents, author name, ISO date and subject. The -z
            // name-status entries follow from field 5 on, with stray newlines trimmed and empty
            // pieces dropped.
            string[] fields = record.Split('\0');
            if (fields.Length < 6) throw new InvalidDataException("Unexpected git log record.");
            var parents = fields[1].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var date = DateTimeOffset.Parse(fields[3], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            var entries = fields.Skip(5).Select(static t => t.Trim('\n')).Where(static t => t.Length > 0).ToList();
            // A commit without a status entry is skipped, and only the first entry counts. R087,
            // old.cs, new.cs gives OldPath old.cs and Path new.cs. An addition has no old path,
            // and any other status, including a rename lacking a third entry, reports one path as
            // both.
            if (entries.Count < 2) continue;
            (string? oldPath, string newPath) = entries[0][0] switch
            {
                'R' or 'C' when entries.Count >= 3 => (entries[1], entries[2]),
                'A' => (null, entries[1]),
                _ => (entries[1], entries[1]),
            };
            // FirstParent is null for a root commit, whose parent list is empty.
            revisions.Add(new GitPathRevision(
                fields[0].Trim('\n'), parents.FirstOrDefault(), fields[2],
                date, fields[4], newPath, oldPath));
        }
        return revisions;
    }

    [LoggerMessage(EventId = 1890, EventName = "Git.PathRevisionsRead", Level = LogLevel.Debug,
        Message = "Read {Count} commits that changed {Path}")]
    private partial void LogRead(string path, int count);
}
