using System.Diagnostics;
using System.Globalization;
using Microsoft.Extensions.Logging;

namespace Graft.Core.Git;

/// <summary>
/// Reads the commit history of a repository in pages and feeds the lanes layout: a commit stream
/// that is parsed, bounded and cancellable record-wise, distinct from the status/porcelain probes
/// in <see cref="GitRepositoryProbe"/> and from the status exchange.
/// </summary>
public sealed partial class GitHistoryReader
{
    /// <summary>
    /// Opens an incremental history reader: git is started right away, and that one
    /// process serves the consumer across its <see cref="GitHistorySession.ReadMoreAsync"/> calls.
    /// </summary>
    public GitHistorySession OpenSession(string repositoryPath, IReadOnlyList<string>? startRevisions,
        GitHistoryFilter filter)
    {
        // Sessions and pages share one validation, so a dash-prefixed start or a non-plain path is
        // rejected before any git process is started.
        IReadOnlyList<string>? starts = Validate(repositoryPath, startRevisions, filter, out IReadOnlyList<string> paths);
        // No skip and no page size means no --skip and no --max-count, so this one process streams
        // every commit the filter allows until the session stops reading.
        GitProcess process = _runner.Start(BuildCommand(repositoryPath, starts, filter, paths, skip: null, pageSize: null));
        string label = string.Join(' ', starts ?? [DefaultStartRevision]);
        LogSessionOpened(repositoryPath, label, starts is not null, process.ProcessId);
        return new GitHistorySession(process, _runner, repositoryPath, starts is not null, _logger);
    }

    private readonly GitProcessRunner _runner;
    private readonly ILogger<GitHistoryReader> _logger;

    public GitHistoryReader(GitProcessRunner runner, ILogger<GitHistoryReader> logger)
    {
        ArgumentNullException.ThrowIfNull(runner);
        ArgumentNullException.ThrowIfNull(logger);
        _runner = runner;
        _logger = logger;
    }

    /// <summary>
    /// Page size ceiling: a screen or application error cannot demand unbounded history at once.
    /// </summary>
    public const int MaxPageSize = 1000;

    private const string DefaultStartRevision = "HEAD";

    /// <summary>
    /// Reads one page of the history reachable from <paramref name="startRevision"/>, newest
    /// first in topological order, branch orientation included. <c>HasMore</c> tells whether a
    /// further page exists (one extra commit is probed).
    /// </summary>
    public Task<GitHistoryPage> ReadPageAsync(string repositoryPath, string? startRevision, int skip,
        int pageSize, CancellationToken cancellationToken)
    {
        return ReadPageFromAsync(repositoryPath, startRevision is null ? null : [startRevision],
            skip, pageSize, cancellationToken);
    }

    /// <summary>
    /// Reads one page of the merged history reachable from several start revisions: the
    /// union of the commits reachable from any of them, newest first in topological order,
    /// branch orientation included, parents not collapsed. An empty or absent set falls back to
    /// the HEAD history.
    /// </summary>
    public Task<GitHistoryPage> ReadPageFromAsync(string repositoryPath,
        IReadOnlyList<string>? startRevisions, int skip, int pageSize,
        CancellationToken cancellationToken)
    {
        return ReadPageAsync(repositoryPath, startRevisions, GitHistoryFilter.None, skip, pageSize,
            cancellationToken);
    }

    /// <summary>
    /// Reads one page of the history reachable from the start revisions and restricted to a
    /// filter: author and grep are case-insensitive fixed strings, since and until
    /// bound the commit time, follow (with a path) tracks renames of exactly that file. The page
    /// math is the same as for unfiltered reads.
    /// </summary>
    public async Task<GitHistoryPage> ReadPageAsync(string repositoryPath,
        IReadOnlyList<string>? startRevisions, GitHistoryFilter filter, int skip, int pageSize,
        CancellationToken cancellationToken)
    {
        IReadOnlyList<string>? starts = Validate(repositoryPath, startRevisions, filter, out IReadOnlyList<string> paths);
        // A skip of zero is the first page; the page size must lie between 1 and MaxPageSize
        // inclusive.
        ArgumentOutOfRangeException.ThrowIfNegative(skip);
        ArgumentOutOfRangeException.ThrowIfLessThan(pageSize, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(pageSize, MaxPageSize);
        long started = Stopwatch.GetTimestamp();

        GitCommand command = BuildCommand(repositoryPath, starts, filter, paths, skip, pageSize);

        var commits = new List<GitCommitInfo>();
        GitResult result = await _runner.RunAsync(command, async (output, ct) =>
        {
            // The parser's list becomes the page source as it is instead of rebuilding every
            // commit a second time.
            commits = await GitLogParser.ParseAsync(output, ct).ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);

        if (!result.Succeeded)
        {
            // git reports an unborn HEAD (freshly inited repository, no commit yet) as a
            // non-zero exit with the ambiguous-argument message. The
            // probe only runs after the failure, so no healthy read pays an extra git spawn.
            bool empty = starts is null && !result.TimedOut
                && await GitHeadProbe.IsUnbornAsync(_runner, repositoryPath, cancellationToken).ConfigureAwait(false);
            if (empty)
            {
                LogEmpty(repositoryPath);
                return GitHistoryPage.Empty;
            }

            LogFailed(repositoryPath, result.ExitCode, result.TimedOut);
            throw new GitCommandFailedException(
                $"git log failed (exit code {result.ExitCode}{(result.TimedOut ? ", timed out" : string.Empty)}): {result.StandardError}",
                result);
        }

        // The extra probed commit is dropped from the page here; with fewer rows than pageSize + 1
        // the parser's list is used whole, so a short last page never reports more.
        bool hasMore = commits.Count > pageSize;
        var page = new GitHistoryPage(hasMore ? commits.GetRange(0, pageSize) : commits, hasMore);
        double elapsedMs = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
        // Logs show "HEAD" for the default start so entries stay readable when no start was given.
        string label = string.Join(' ', starts ?? [DefaultStartRevision]);
        LogPageRead(label, skip, pageSize, page.Commits.Count, hasMore, elapsedMs);
        return page;
    }

    // Guards the filter: a dash-prefixed argument would be parsed by git
    // as a flag (argument smuggling), follow needs exactly one plain pathspec. The start rule is
    // the same one the lanes graph uses: a revision that starts with a dash could be
    // read as a git option.
    private static IReadOnlyList<string>? Validate(string repositoryPath,
        IReadOnlyList<string>? startRevisions, GitHistoryFilter filter, out IReadOnlyList<string> paths)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);
        ArgumentNullException.ThrowIfNull(filter);
        // Backslashes become forward slashes so Windows-style input forms a git pathspec; an
        // absent or empty path list yields no paths.
        paths = filter.Paths is { Count: > 0 } normalized
            ? [.. normalized.Select(path => path.Replace('\\', '/'))] : [];
        if (paths.Any(path => !GitRepositoryProbe.IsPlainPath(path))
            || (filter.Follow && paths.Count != 1))
        {
            throw new ArgumentException("Paths must be plain and file history needs exactly one.",
                nameof(filter));
        }

        // An empty start list is treated like null, so both fall back to HEAD later.
        IReadOnlyList<string>? starts = startRevisions is { Count: > 0 } ? startRevisions : null;
        foreach (string start in starts ?? [])
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(start, "startRevision");
            // Start revisions are passed as bare arguments, so a leading dash would make git read
            // them as options.
            if (start.StartsWith('-'))
            {
                throw new ArgumentException("The start revision must not start with '-'.",
                    nameof(startRevisions));
            }
        }
        return starts;
    }

    /// <summary>The argument vector shared by whole-history pages and incremental page fetches:
    /// with an explicit skip it is the page query, without it the stream of every row git emits.</summary>
    private static GitCommand BuildCommand(string repositoryPath,
        IReadOnlyList<string>? starts, GitHistoryFilter filter, IReadOnlyList<string> paths,
        int? skip, int? pageSize)
    {
        var arguments = new List<string>();
        if (paths.Count > 0)
        {
            // the filter came from a user's text box: even a pathspec shaped like ":(...)"
            // must stay a literal path (argument smuggling)
            arguments.Add("--literal-pathspecs");
        }

        arguments.AddRange(["log", "--topo-order", "--parents", "-z", "--encoding=UTF-8",
            // tags, stashes, remote-tracking refs and a detached HEAD flow as decoration
            // tokens behind each line instead of needing their own enumeration runs
            "--decorate=full", "--no-show-signature"]);
        if (skip is { } skipped)
        {
            arguments.Add("--skip=" + skipped.ToString(CultureInfo.InvariantCulture));
        }

        if (pageSize is { } size)
        {
            // The page asks for pageSize + 1 commits; if git returns more than pageSize rows, a
            // further page exists. Example: pageSize 50 gives --max-count=51, and 51 rows mean
            // HasMore is true while only 50 are shown.
            arguments.Add("--max-count=" + (size + 1).ToString(CultureInfo.InvariantCulture)); // one extra for HasMore
        }

        // Fields are split by the 0x1f unit separator and records end with NUL from -z, so
        // subjects and bodies may hold newlines and tabs without breaking the parse. Reordering
        // fields here must match the parser.
        arguments.Add("--format=%H%x1f%P%x1f%an%x1f%ae%x1f%aI%x1f%cn%x1f%ce%x1f%cI%x1f%s%x1f%D%x1f%B");
        arguments.AddRange(FilterArguments(filter));
        // Start revisions go after all options and before "--", so git reads them as revisions and
        // never as paths.
        arguments.AddRange(starts ?? [DefaultStartRevision]);
        // The "--" separator always closes the revision list, so a path is never read as a
        // revision, even when the path list is empty.
        arguments.Add("--");
        arguments.AddRange(paths);
        return new GitCommand
        {
            Arguments = arguments,
            WorkingDirectory = repositoryPath,
            IsBackgroundRead = true, // keeps the git priority gate free for the status exchange
        };
    }

    /// <summary>
    /// Commits of the repository that are reachable from no remote-tracking branch (local-only
    /// work, unique heads and merge-only commits included) as an oid set; the caller
    /// intersects it with the visible rows. A failed probe or a repository without remotes
    /// yields an empty set.
    /// </summary>
    public async Task<IReadOnlySet<string>> ReadUnpushedAsync(string repositoryPath,
        CancellationToken cancellationToken, GitRemoteList? remotes = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);
        // the remote list gate: one robustness-retry ladder shared with the status exchange's
        // detection, which is skipped entirely without remotes
        IReadOnlyList<string> remoteNames = remotes is null
            ? await GitRepositoryProbe.ListRemotesAsync(_runner, repositoryPath, cancellationToken).ConfigureAwait(false)
            : await remotes.GetAsync(cancellationToken).ConfigureAwait(false);
        // Without remotes, every local commit would count as unpushed, so the rev-list run is
        // skipped and an empty set returned.
        if (remoteNames.Count == 0)
        {
            return new HashSet<string>(StringComparer.Ordinal);
        }

        GitResult result = await _runner.RunAsync(new GitCommand
        {
            Arguments = ["rev-list", "--branches", "--not", "--remotes"],
            WorkingDirectory = repositoryPath,
            IsBackgroundRead = true,
        }, cancellationToken).ConfigureAwait(false);
        if (!result.Succeeded)
        {
            LogUnpushedFailed(repositoryPath, result.ExitCode);
            // Failure is logged but not thrown, so the caller simply shows no unpushed marks.
            return new HashSet<string>(StringComparer.Ordinal);
        }

        // rev-list prints one oid per line; trimming drops a trailing carriage return and empty
        // entries drop the final newline. Ordinal comparison suits hex oids.
        return result.StandardOutputText.Split('\n', StringSplitOptions.RemoveEmptyEntries
            | StringSplitOptions.TrimEntries).ToHashSet(StringComparer.Ordinal);
    }

    private static List<string> FilterArguments(GitHistoryFilter filter)
    {
        var arguments = new List<string>();
        if (!string.IsNullOrWhiteSpace(filter.Author) || !string.IsNullOrWhiteSpace(filter.Grep))
        {
            // needles are matched literally and without regard to case
            arguments.AddRange(["--fixed-strings", "--regexp-ignore-case"]);
        }

        if (!string.IsNullOrWhiteSpace(filter.Author))
        {
            arguments.Add("--author=" + filter.Author);
        }

        if (!string.IsNullOrWhiteSpace(filter.Grep))
        {
            arguments.Add("--grep=" + filter.Grep);
        }

        if (filter.Since is { } since)
        {
            // The offset is written out in full, so git reads the bound in the caller's time zone
            // instead of its own local time.
            arguments.Add("--since=" + since.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture));
        }

        if (filter.Until is { } until)
        {
            arguments.Add("--until=" + until.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture));
        }

        if (filter.Follow)
        {
            arguments.Add("--follow");
        }

        return arguments;
    }

    [LoggerMessage(EventId = 1400, Level = LogLevel.Debug, EventName = "Git.HistoryPageRead",
        Message = "History page read from {StartRevision}: skip {Skip}, page size {PageSize}, {Count} commits, has more {HasMore}, {ElapsedMs} ms")]
    private partial void LogPageRead(string startRevision, int skip, int pageSize, int count, bool hasMore, double elapsedMs);

    [LoggerMessage(EventId = 1401, Level = LogLevel.Debug, EventName = "Git.HistoryEmpty",
        Message = "Repository {RepositoryPath} has no commits yet; empty history page")]
    private partial void LogEmpty(string repositoryPath);

    [LoggerMessage(EventId = 1403, Level = LogLevel.Warning, EventName = "Git.UnpushedFailed",
        Message = "Unpushed commits of {RepositoryPath} could not be read (git exit code {ExitCode})")]
    private partial void LogUnpushedFailed(string repositoryPath, int exitCode);

    [LoggerMessage(EventId = 1404, Level = LogLevel.Debug, EventName = "Git.HistorySessionOpened",
        Message = "History session started in {RepositoryPath} from {StartRevision}: own starts {HasExplicitStarts}, git pid {ProcessId}")]
    private partial void LogSessionOpened(string repositoryPath, string startRevision, bool hasExplicitStarts, int processId);

    [LoggerMessage(EventId = 1402, Level = LogLevel.Error, EventName = "Git.HistoryFailed",
        Message = "Reading the history of {RepositoryPath} failed (exit code {ExitCode}, timed out {TimedOut})")]
    private partial void LogFailed(string repositoryPath, int exitCode, bool timedOut);
}
