using System.Diagnostics;
using System.Runtime.ExceptionServices;
using Graft.Core;
using Graft.Core.Text;
using Microsoft.Extensions.Logging;

namespace Graft.Core.Git;

/// <summary>
/// A single <c>git log</c> process that serves the commit history one page of commits at a time.
/// </summary>
/// <remarks>
/// <para>
/// The reader consumes the standard output incrementally through <see cref="GitLogRecordReader"/>.
/// </para>
/// <para>
/// Reading and disposing cooperate on a gate so that disposal waits for an in-flight read, the process
/// is killed to end that read, and only then is the process disposed once.
/// </para>
/// </remarks>
public sealed partial class GitHistorySession : IAsyncDisposable
{
    private readonly GitProcess _process;
    private readonly GitLogRecordReader _records;
    private readonly GitProcessRunner _runner;
    private readonly string _repositoryPath;
    private readonly bool _hasExplicitStarts;
    private readonly ILogger _logger;
    private readonly SemaphoreSlim _gate = new(1, 1);
    // Cancelling this source unblocks a page read that is waiting for git, because the reader watches
    // it together with the requested token.
    private readonly CancellationTokenSource _disposing = new();
    private readonly long _started = Stopwatch.GetTimestamp();

    private GitCommitInfo? _peeked;
    private bool _done;
    private ExceptionDispatchInfo? _failure;
    private int _pages;
    private int _commitsRead;
    private int _disposed;

    /// <summary>Runs after a page record is read, for the test that cancels around that moment; null otherwise.</summary>
    internal Action? PageReadForTests { get; set; }

    /// <summary>
    /// The session takes over the process; DisposeAsync disposes it exactly once.
    /// </summary>
    internal GitHistorySession(GitProcess process, GitProcessRunner runner, string repositoryPath, bool hasExplicitStarts, ILogger logger)
    {
        _process = process;
        _records = new GitLogRecordReader(process.StandardOutput);
        _runner = runner;
        _repositoryPath = repositoryPath;
        _hasExplicitStarts = hasExplicitStarts;
        _logger = logger;
    }

    /// <summary>The process id of the underlying <c>git log</c> process.</summary>
    public int ProcessId => _process.ProcessId;

    /// <summary>Whether the underlying <c>git log</c> process has exited.</summary>
    public bool HasExited => _process.HasExited;

    /// <summary>How many pages have been read so far.</summary>
    public int PagesRead => _pages;

    /// <summary>How many commits have been read so far across all pages.</summary>
    public int CommitsRead => _commitsRead;

    /// <summary>Bytes of git's standard output counted by the process.</summary>
    public long StandardOutputBytes => _process.StandardOutputBytes;

    /// <summary>
    /// Reads the next page of up to <paramref name="pageSize"/> commits, newest first. An empty page
    /// means the end of the history was reached.
    /// </summary>
    public async Task<GitHistoryPage> ReadPageAsync(int pageSize, CancellationToken cancellationToken)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(pageSize, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(pageSize, GitHistoryReader.MaxPageSize);
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked again under the gate because DisposeAsync may have run while this call was
            // waiting for it.
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
            // Any earlier failure, including a cancellation, ends the session for good, so every
            // later read rethrows it.
            _failure?.Throw();

            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _disposing.Token);

            var pageStarted = Stopwatch.GetTimestamp();
            // The capacity never exceeds 1000 because pageSize is range-checked above.
            var commits = new List<GitCommitInfo>(pageSize);
            Exception? readFailure = null;
            // Cancelling the read or disposing the session kills git, which ends a read waiting for output.
            await using (var registration = linked.Token.Register(_process.Kill))
            {
                try
                {
                    // The history is exhausted only when git is finished and no look-ahead commit
                    // is left over from the previous page.
                    if (_done && _peeked is null)
                    {
                        return GitHistoryPage.Empty;
                    }

                    // A failure while reading the stream is recorded rather than surfaced here, so it
                    // becomes the session's failure below.
                    while (commits.Count < pageSize)
                    {
                        var next = await TakeAsync(linked.Token).ConfigureAwait(false);
                        if (next is null)
                        {
                            break;
                        }

                        commits.Add(next);
                    }

                    if (commits.Count == pageSize)
                    {
                        // Reading one commit past a full page is what makes HasMore exact. Without
                        // it, a history of exactly 2 × pageSize commits would report more after
                        // page 2 and need an empty third page to find the end.
                        _peeked = await TakeAsync(linked.Token).ConfigureAwait(false);
                    }

                    PageReadForTests?.Invoke();
                }
                catch (Exception failure)
                {
                    readFailure = failure;
                }
            }

            // Killing git can end the output cleanly, so the loop may stop without an exception. A
            // cancelled or disposed read must still fail rather than return a short page as if the
            // history had ended.
            if (readFailure is null && linked.Token.IsCancellationRequested)
            {
                readFailure = new OperationCanceledException("Reading the history page was cancelled.", cancellationToken);
            }

            if (readFailure is not null)
            {
                // Any failed read ends the session. The process has been killed or has failed, so
                // the stream cannot be resumed.
                _done = true;
                // A cancelled read is logged at debug level and surfaced as a cancellation that later
                // reads rethrow.
                if (cancellationToken.IsCancellationRequested)
                {
                    // The time is measured from the start of this page, not the session, so it
                    // shows how long the cancelled read ran.
                    LogPageCancelled(_repositoryPath, _pages, Stopwatch.GetElapsedTime(pageStarted).TotalMilliseconds);
                    var cancellation = new OperationCanceledException("Reading the history page was cancelled.", readFailure, cancellationToken);
                    _failure = ExceptionDispatchInfo.Capture(cancellation);
                    throw cancellation;
                }

                // A read ended by disposal rather than by the caller's token surfaces as
                // ObjectDisposedException and is not recorded as the session's failure.
                ObjectDisposedException.ThrowIf(_disposing.IsCancellationRequested, this);
                var failed = ExceptionDispatchInfo.Capture(readFailure);
                _failure = failed;
                failed.Throw();
            }

            var page = new GitHistoryPage(commits, HasMore: _peeked is not null);
            // The counters advance only on a successful page, so failed or cancelled reads are not
            // counted.
            _pages++;
            _commitsRead += commits.Count;

            var elapsed = Stopwatch.GetElapsedTime(pageStarted).TotalMilliseconds;
            LogPageRead(_pages, pageSize, commits.Count, page.HasMore, elapsed);

            return page;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Stops the <c>git log</c> process and disposes it. Safe to call more than once and while a
    /// <see cref="ReadPageAsync"/> call is in flight, which it first unblocks by cancelling the reader's
    /// wait for git and killing the process.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Only the first call disposes; later and concurrent calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // Wake a reader that is waiting for git, then wait for that read to finish.
        await _disposing.CancelAsync().ConfigureAwait(false);
        // This waits for an in-flight read to leave the gate. A reader that arrives later sees
        // _disposed and throws, because the gate is released without being disposed.
        await _gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            await _process.DisposeAsync().ConfigureAwait(false);

            var elapsed = Stopwatch.GetElapsedTime(_started).TotalMilliseconds;
            LogStopped(_repositoryPath, _pages, _commitsRead, elapsed);
        }
        finally
        {
            // This is disposed only once no read holds the gate, so no linked source or
            // registration still uses its token.
            _disposing.Dispose();
            _gate.Release();
        }
    }

    /// <summary>
    /// This returns the next commit, or null at the end of the history. When the stream runs out,
    /// it waits for git to exit and checks the exit result.
    /// </summary>
    private async ValueTask<GitCommitInfo?> TakeAsync(CancellationToken cancellationToken)
    {
        if (_peeked is not null)
        {
            // A commit read ahead by the previous page is returned before anything else, even
            // after git has finished.
            var peeked = _peeked;
            _peeked = null;
            return peeked;
        }

        if (_done)
        {
            return null;
        }

        var next = await _records.ReadAsync(cancellationToken).ConfigureAwait(false);
        if (next is not null)
        {
            return next;
        }

        await FinishAsync(cancellationToken).ConfigureAwait(false);
        return null;
    }

    /// <summary>
    /// A non-zero exit is treated as an empty history only for an unborn HEAD with no explicit
    /// start. Any other failure throws GitCommandFailedException.
    /// </summary>
    private async Task FinishAsync(CancellationToken cancellationToken)
    {
        // Set before waiting so that a failure or cancellation below is not retried. Later calls
        // to TakeAsync return null instead of reading the stream again.
        _done = true;

        var result = await _process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        var elapsed = Stopwatch.GetElapsedTime(_started).TotalMilliseconds;

        if (!result.Succeeded)
        {
            // The checks short-circuit, so the HEAD probe runs only for an implicit start that did
            // not time out.
            var empty = !_hasExplicitStarts
                && !result.TimedOut
                && await GitHeadProbe.IsUnbornAsync(_runner, _repositoryPath, cancellationToken).ConfigureAwait(false);
            if (empty)
            {
                LogEmpty(_repositoryPath);
            }
            else
            {
                LogFailed(_repositoryPath, result.ExitCode, result.TimedOut);
                throw new GitCommandFailedException($"git log failed (exit code {result.ExitCode}{(result.TimedOut ? ", timed out" : string.Empty)}): {result.StandardError}", result);
            }

            // An unborn HEAD only proves git had no usable revision input; explicit starts that resolve
            // to nothing must still propagate as a failed history query.
            return;
        }

        LogFinished(_repositoryPath, elapsed);
    }

    [LoggerMessage(1405, LogLevel.Debug, "History session page {Page} read: page size {PageSize}, {Count} commits, has more {HasMore}, {ElapsedMs} ms", EventName = "Git.HistorySessionPageRead")]
    private partial void LogPageRead(int page, int pageSize, int count, bool hasMore, double elapsedMs);

    [LoggerMessage(1406, LogLevel.Debug, "History session in {RepositoryPath} reached the end of the history in {ElapsedMs} ms", EventName = "Git.HistorySessionFinished")]
    private partial void LogFinished(string repositoryPath, double elapsedMs);

    [LoggerMessage(1407, LogLevel.Debug, "History session in {RepositoryPath} stopped: {Pages} pages, {Commits} commits, {ElapsedMs} ms", EventName = "Git.HistorySessionStopped")]
    private partial void LogStopped(string repositoryPath, int pages, int commits, double elapsedMs);

    [LoggerMessage(1408, LogLevel.Debug, "Repository {RepositoryPath} has no commits yet; the history session is empty", EventName = "Git.HistorySessionEmpty")]
    private partial void LogEmpty(string repositoryPath);

    [LoggerMessage(1409, LogLevel.Error, "Reading the history of {RepositoryPath} failed in its session (exit code {ExitCode}, timed out {TimedOut})", EventName = "Git.HistorySessionFailed")]
    private partial void LogFailed(string repositoryPath, int exitCode, bool timedOut);

    [LoggerMessage(1410, LogLevel.Debug, "Reading page {Page} of the history in {RepositoryPath} was cancelled after {ElapsedMs} ms; git is killed", EventName = "Git.HistorySessionPageCancelled")]
    private partial void LogPageCancelled(string repositoryPath, int page, double elapsedMs);
}
