/*
 * Reads one page of a reflog, of HEAD or of one local branch, by running git log over reflog
 * entries and parsing its NUL-terminated output. ReadAsync validates the arguments, checks the
 * reference through GitRepositoryProbe, runs the command, then passes each record to ParseRecord
 * with its absolute position. Both the result and a failure are logged through the generated
 * LogRead and LogFailed. Null means the branch name was refused or not found, and an empty list
 * means the probe reported no HEAD. A failing command or a malformed record throws.
 */
using Microsoft.Extensions.Logging;

namespace Graft.Core.Git;

// git reflog
public sealed partial class GitReflogReader
{
    // Arbitrary bound for paging the list (memory management).
    public const int MaxCount = 1000;

    private readonly GitProcessRunner _runner;
    private readonly ILogger<GitReflogReader> _logger;

    public GitReflogReader(GitProcessRunner runner, ILogger<GitReflogReader> logger)
    {
        ArgumentNullException.ThrowIfNull(runner);
        ArgumentNullException.ThrowIfNull(logger);
        _runner = runner;
        _logger = logger;
    }

    /// <summary>
    /// skip counts entries already read from the newest, and count must lie between 1 and MaxCount;
    /// for example skip 20 and count 10 asks for positions 20 to 29.
    /// </summary>
    public async Task<IReadOnlyList<GitReflogEntry>?> ReadAsync(string repositoryPath,
        string? branch, int skip, int count, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);
        ArgumentOutOfRangeException.ThrowIfNegative(skip);
        ArgumentOutOfRangeException.ThrowIfLessThan(count, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(count, MaxCount);

        var name = "HEAD";
        var fullRef = "HEAD";
        if (branch is not null)
        {
            // A name starting with a hyphen is refused before spawning.
            if (branch.Length == 0 || branch.StartsWith('-')
                || !await GitRepositoryProbe.IsValidRefNameAsync(_runner, repositoryPath,
                        "refs/heads/" + branch, cancellationToken).ConfigureAwait(false)
                || !await GitRepositoryProbe.ExistsAsync(_runner, repositoryPath,
                        "refs/heads/" + branch, cancellationToken).ConfigureAwait(false))
            {
                return null;   // Signals the branch does not exist.
            }
            name = branch;
            fullRef = "refs/heads/" + branch;
        }
        else if (!await GitRepositoryProbe.ExistsAsync(_runner, repositoryPath, "HEAD",
            cancellationToken).ConfigureAwait(false))
        {
            // When the probe reports no HEAD, an empty page is returned, so null stays reserved
            // for a refused or missing branch.
            return [];
        }

        // --date=unix makes %gd print the selector with a timestamp instead of a position, such as
        // HEAD@{1700000000}, which ParseRecord reads as the date; %x1f separates hash, selector
        // and subject, -z ends each record with a NUL, and the trailing -- keeps fullRef from
        // being read as a path.
        var result = await GitRepositoryProbe.RunAsync(_runner, repositoryPath,
            ["log", "-g", "-z", "--no-show-signature", "--date=unix",
             "--skip=" + skip.ToString(System.Globalization.CultureInfo.InvariantCulture),
             "--max-count=" + count.ToString(System.Globalization.CultureInfo.InvariantCulture),
             "--format=%H%x1f%gd%x1f%gs", fullRef, "--"], cancellationToken, background: true).ConfigureAwait(false);
        if (!result.Succeeded)
        {
            LogFailed(fullRef, result.ExitCode);
            throw new GitCommandFailedException($"git log -g failed (exit code {result.ExitCode}): {result.StandardError}", result);
        }

        // Newest first.
        var entries = new List<GitReflogEntry>();
        foreach (var record in System.Text.Encoding.UTF8.GetString(result.StandardOutput.Span)
            .Split('\0', StringSplitOptions.RemoveEmptyEntries))
        {
            // The position is rebuilt from skip plus the records already added, because the
            // selector now carries the date: with skip 20 the third record gets index 22. A
            // leading newline is trimmed before parsing.
            entries.Add(ParseRecord(name, skip + entries.Count, record.TrimStart('\n')));
        }
        LogRead(fullRef, entries.Count);
        return entries;
    }

    // One record: the hash, the reference name HEAD@{N} and the subject, separated
    // by unit separators, a null byte ends it.
    internal static GitReflogEntry ParseRecord(string name, int index, string record)
    {
        // A limit of 3 keeps any further unit separators inside the subject instead of splitting
        // it again.
        var fields = record.Split('\u001F', 3);
        if (fields.Length != 3)
        {
            throw new System.IO.InvalidDataException($"A reflog record has {fields.Length} fields instead of 3.");
        }

        var open = fields[1].LastIndexOf("@{", StringComparison.Ordinal);
        // The text between the last "@{" and the closing brace is parsed with NumberStyles.None,
        // so a sign, spaces or a fraction fail; for HEAD@{1700000000}, open is 4 and the span
        // starts at 6 and runs 17 - 4 - 3 = 10 characters.
        if (open < 0 || !fields[1].EndsWith('}')
            || !long.TryParse(fields[1].AsSpan(open + 2, fields[1].Length - open - 3),
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var seconds))
        {
            throw new System.IO.InvalidDataException("A reflog record has no date.");
        }

        // The selector is rebuilt from the reference name and index, for example main@{22}, and
        // the hash is trimmed of surrounding whitespace.
        return new GitReflogEntry(index, name + "@{" + index.ToString(System.Globalization.CultureInfo.InvariantCulture) + "}",
            fields[0].Trim(), fields[2], DateTimeOffset.FromUnixTimeSeconds(seconds));
    }

    [LoggerMessage(EventId = 1930, EventName = "Git.ReflogRead", Level = LogLevel.Debug,
        Message = "Reflog of {Ref} read: {Count} entries")]
    private partial void LogRead(string @ref, int count);

    [LoggerMessage(EventId = 1931, EventName = "Git.ReflogFailed", Level = LogLevel.Error,
        Message = "Reading the reflog of {Ref} failed (exit code {ExitCode})")]
    private partial void LogFailed(string @ref, int exitCode);
}
