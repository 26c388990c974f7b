/*
 * Keeps one long-running git cat-file --batch process per repository and serves object reads
 * through it, one request at a time. ReadAsync takes the gate, starts or reuses the process
 * through EnsureStartedAsync, and hands the work to ExchangeAsync, which writes the request, reads
 * the answer and kills the process on caller cancellation, timeout or disposal. Every exchange
 * that ends without an answer discards the process via DiscardAsync, so the next request starts a
 * fresh one, and a reused process that fails gets one retry on a new process. DisposeAsync aborts
 * the exchange in flight, then takes the gate to discard the process.
 */
using System.Buffers;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using Graft.Core.Text;
using Microsoft.Extensions.Logging;

namespace Graft.Core.Git;

public sealed partial class CatFileSession : IAsyncDisposable
{
    private readonly GitProcessRunner _runner;
    private readonly string _repositoryPath;
    private readonly TimeSpan _requestTimeout;
    private readonly ILogger<CatFileSession> _logger;
    /// <summary>
    /// Single permit: the batch protocol pairs each written request with the next answer on one
    /// pipe, so exchanges must never overlap; the start and request counters are also only changed
    /// while holding it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Cancelled by DisposeAsync and linked into every exchange, so disposal can kill a process
    /// that a request is still waiting on.
    /// </summary>
    private readonly CancellationTokenSource _disposing = new();

    /// <summary>
    /// Written with Volatile.Write and read with Volatile.Read by CurrentOutputBytes, which may run
    /// on other threads without the gate; null means no live process.
    /// </summary>
    private GitProcess? _process;
    private CatFileBatchProtocol? _protocol;
    private int _startCount;
    private long _requestCount;
    /// <summary>
    /// An int rather than a bool so DisposeAsync can flip it atomically with Interlocked.Exchange.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// Reports 0 while no process is published, for example between a discard and the next start.
    /// </summary>
    internal long CurrentOutputBytes => Volatile.Read(in _process)?.StandardOutputBytes ?? 0;

    internal Action? AnswerReadForTests { get; set; }

    public CatFileSession(
        GitProcessRunner runner,
        string repositoryPath,
        ILogger<CatFileSession> logger,
        TimeSpan? requestTimeout = null)
    {
        ArgumentNullException.ThrowIfNull(runner);
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);
        ArgumentNullException.ThrowIfNull(logger);

        // Null falls back to GitCommand.DefaultTimeout; InfiniteTimeSpan (minus one millisecond)
        // passes, while TimeSpan.Zero or any other negative value throws.
        var effectiveTimeout = requestTimeout ?? GitCommand.DefaultTimeout;
        if (effectiveTimeout != Timeout.InfiniteTimeSpan && effectiveTimeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(
                nameof(requestTimeout),
                effectiveTimeout,
                "The timeout must be positive or infinite.");
        }

        _runner = runner;
        _repositoryPath = repositoryPath;
        _logger = logger;
        _requestTimeout = effectiveTimeout;
    }

    public string RepositoryPath => _repositoryPath;

    public Task<CatFileResult> ReadAsync(string objectName, CancellationToken cancellationToken)
    {
        // long.MaxValue works as no size limit for the content.
        return ReadAsync(objectName, long.MaxValue, cancellationToken);
    }

    public async Task<CatFileResult> ReadAsync(
        string objectName,
        long maxBytes,
        CancellationToken cancellationToken)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(maxBytes);
        var request = CatFileBatchProtocol.EncodeRequest(objectName);

        // Checked once before waiting so a disposed session fails fast, and again after the wait
        // because disposal may finish while this call is queued on the gate; the second check also
        // keeps a queued call from using the disposed _disposing source.
        ObjectDisposedException.ThrowIf(Volatile.Read(in _disposed) != 0, this);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(in _disposed) != 0, this);
            // Counted once per call, not per retry attempt.
            _requestCount++;

            var canRetry = true;
            while (true)
            {
                // True means an already running process was reused, false means one was just
                // started.
                var reused = await EnsureStartedAsync().ConfigureAwait(false);
                var outcome = await ExchangeAsync(objectName, request, maxBytes, cancellationToken).ConfigureAwait(false);
                if (outcome.Result is { } answered)
                {
                    return answered;
                }

                // When there is no answer, ExchangeAsync always fills Exit and Failure.
                var exit = outcome.Exit!;
                // Trace: a reused process fails, so the loop retries with canRetry false; the
                // discarded process forces a fresh start, reused comes back false, and a second
                // failure throws with the exit code and trimmed standard error.
                var willRetry = reused && canRetry;
                LogProcessFailed(outcome.Failure!, objectName, exit.ExitCode, willRetry);
                if (!willRetry)
                {
                    throw new IOException(
                        $"git cat-file --batch failed in {_repositoryPath} " +
                        $"(exit code {exit.ExitCode}): {exit.StandardError.Trim()}",
                        outcome.Failure);
                }

                canRetry = false;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private async ValueTask<bool> EnsureStartedAsync()
    {
        // The process may have exited on its own since the last request, which is only noticed
        // here.
        var current = _process;
        if (current is not null)
        {
            if (!current.HasExited)
            {
                return true;
            }

            // No Kill: a process that exits on its own has already granted its exit.
            var processId = current.ProcessId;
            var result = await DiscardAsync("exited", alreadyKilled: true).ConfigureAwait(false);
            LogExitedBetweenRequests(processId, result.ExitCode);
        }

        // Forces the rest of the method onto the thread pool, so the synchronous process start
        // does not run on the caller's thread.
        await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);

        var started = _runner.Start(new GitCommand
        {
            Arguments = ["cat-file", "--batch"],
            WorkingDirectory = _repositoryPath,
            IsBackgroundRead = true,
            UsesStandardInput = true,
        });

        // The protocol reader is set before the process is published, and both are cleared
        // together in DiscardAsync.
        _protocol = new CatFileBatchProtocol(started.StandardOutput);
        Volatile.Write(ref _process, started);
        _startCount++;
        LogStarted(started.ProcessId, _repositoryPath, _startCount);
        // False tells ReadAsync this process is new, which rules out a retry if it fails.
        return false;
    }

    private async Task<ExchangeOutcome> ExchangeAsync(
        string objectName,
        byte[] request,
        long maxBytes,
        CancellationToken cancellationToken)
    {
        var process = _process!;
        var protocol = _protocol!;
        var processId = process.ProcessId;
        var startTimestamp = Stopwatch.GetTimestamp();
        // A separate source lets the Kill's reason say which one fired.
        using var timeout = new CancellationTokenSource();
        if (_requestTimeout != Timeout.InfiniteTimeSpan)
        {
            timeout.CancelAfter(_requestTimeout);
        }

        // Any of the three sources stops the exchange; StopReason then picks a label by checking
        // the caller's token first, then the timeout.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken, timeout.Token, _disposing.Token);
        var killed = false;
        CatFileResult? answer = null;
        Exception? failure = null;

        // The callback kills the process to break a pending write or read; killed records that so
        // the process is not killed twice.
        var registration = stop.Token.Register(() =>
        {
            killed = true;
            process.Kill(StopReason(cancellationToken, timeout.Token));
        });
        try
        {
            await process.StandardInput.WriteAsync(request, stop.Token).ConfigureAwait(false);
            await process.StandardInput.FlushAsync(stop.Token).ConfigureAwait(false);
            answer = await protocol.ReadAnswerAsync(objectName, maxBytes, stop.Token).ConfigureAwait(false);
            AnswerReadForTests?.Invoke();
        }
        catch (Exception exception)
        {
            failure = exception;
        }
        finally
        {
            // Disposing the registration waits for a callback already running, so killed is
            // settled before it is read below.
            await registration.DisposeAsync();
        }

        // An answer read before a stop is still returned; only the killed process is thrown away,
        // and an unkilled process stays for the next request.
        if (answer is not null)
        {
            if (killed)
            {
                await DiscardAsync("stopped after the answer", alreadyKilled: true).ConfigureAwait(false);
                LogStoppedAfterAnswer(objectName, processId);
            }

            LogAnswer(answer, maxBytes, Stopwatch.GetElapsedTime(startTimestamp).TotalMilliseconds);
            return new ExchangeOutcome(Result: answer, Failure: null, Exit: null);
        }

        // Every path without an answer discards the process, killing it first unless the stop
        // callback already did.
        var result = await DiscardAsync("failed", alreadyKilled: killed).ConfigureAwait(false);
        var elapsedMs = Stopwatch.GetElapsedTime(startTimestamp).TotalMilliseconds;
        // The order decides the outcome when several sources fired: caller cancellation throws
        // OperationCanceledException, disposal throws ObjectDisposedException, and only a pure
        // timeout becomes a TimedOut result.
        if (cancellationToken.IsCancellationRequested)
        {
            LogCancelled(objectName, elapsedMs, processId);
            throw new OperationCanceledException(
                $"Reading {objectName} was cancelled.",
                failure,
                cancellationToken);
        }

        ObjectDisposedException.ThrowIf(_disposing.IsCancellationRequested, this);
        if (timeout.IsCancellationRequested)
        {
            LogTimedOut(objectName, _requestTimeout.TotalMilliseconds, processId);
            // Carries a Result, so ReadAsync returns it without retrying.
            return new ExchangeOutcome(
                Result: CatFileResult.NotFound(objectName, CatFileStatus.TimedOut),
                Failure: null,
                Exit: result);
        }

        // Errors other than IOException or InvalidDataException are rethrown with their original
        // stack trace; those two go back to ReadAsync for the retry decision.
        if (failure is not (IOException or InvalidDataException))
        {
            ExceptionDispatchInfo.Throw(failure!);
        }

        return new ExchangeOutcome(Result: null, Failure: failure, Exit: result);
    }

    private static string StopReason(
        CancellationToken cancellationToken,
        CancellationToken timeout)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return "cancelled";
        }

        return timeout.IsCancellationRequested ? "timeout" : "disposed";
    }

    private async Task<GitResult> DiscardAsync(string reason, bool alreadyKilled)
    {
        // Callers must only reach this while a process is set.
        var process = _process!;
        // Unpublished before the Kill, so readers of the current process no longer see it.
        Volatile.Write(ref _process, null);
        _protocol = null;
        try
        {
            if (!alreadyKilled)
            {
                process.Kill(reason);
            }

            // The process is disposed even if waiting for its exit throws; the returned GitResult
            // supplies the exit code and standard error used in logs and exceptions.
            return await process.WaitForExitAfterKillAsync().ConfigureAwait(false);
        }
        finally
        {
            await process.DisposeAsync().ConfigureAwait(false);
        }
    }

    private void LogAnswer(CatFileResult result, long maxBytes, double elapsedMs)
    {
        // Found logs the content length, TooLarge logs the declared size against maxBytes, and
        // every other status, including TimedOut, goes to the not-found message.
        switch (result.Status)
        {
            case CatFileStatus.Found:
                LogObjectRead(
                    result.ObjectName,
                    result.ObjectType!,
                    result.ObjectId!,
                    result.Content!.Length,
                    elapsedMs);
                break;
            case CatFileStatus.TooLarge:
                LogObjectTooLarge(
                    result.ObjectName,
                    result.ObjectType!,
                    result.ObjectId!,
                    result.Size,
                    maxBytes,
                    elapsedMs);
                break;
            default:
                LogObjectNotFound(result.ObjectName, result.Status, elapsedMs);
                break;
        }
    }

    [LoggerMessage(
        EventId = 1300,
        EventName = "Git.CatFileSessionStarted",
        Level = LogLevel.Debug,
        Message = "Started git cat-file --batch (pid {ProcessId}) in {RepositoryPath}, " +
                  "start number {StartCount}")]
    private partial void LogStarted(int processId, string repositoryPath, int startCount);

    [LoggerMessage(
        EventId = 1301,
        EventName = "Git.CatFileObjectRead",
        Level = LogLevel.Debug,
        Message = "Read {ObjectName}: {ObjectType} {ObjectId}, {SizeBytes} bytes in {ElapsedMs} ms")]
    private partial void LogObjectRead(
        string objectName, string objectType, string objectId, long sizeBytes, double elapsedMs);

    [LoggerMessage(
        EventId = 1302,
        EventName = "Git.CatFileObjectNotFound",
        Level = LogLevel.Debug,
        Message = "{ObjectName} is {Status} (answered in {ElapsedMs} ms)")]
    private partial void LogObjectNotFound(string objectName, CatFileStatus status, double elapsedMs);

    /// <summary>
    /// Logged at Warning with the exception attached, before ReadAsync either retries or throws.
    /// </summary>
    [LoggerMessage(
        EventId = 1303,
        EventName = "Git.CatFileProcessFailed",
        Level = LogLevel.Warning,
        Message = "git cat-file --batch failed while reading {ObjectName} " +
                  "(exit code {ExitCode}); retry on a new process: {WillRetry}")]
    private partial void LogProcessFailed(Exception exception, string objectName, int exitCode, bool willRetry);

    [LoggerMessage(
        EventId = 1304,
        EventName = "Git.CatFileReadCancelled",
        Level = LogLevel.Debug,
        Message = "Reading {ObjectName} was cancelled after {ElapsedMs} ms; " +
                  "process {ProcessId} discarded, a new one starts on the next request")]
    private partial void LogCancelled(string objectName, double elapsedMs, int processId);

    [LoggerMessage(
        EventId = 1305,
        EventName = "Git.CatFileReadTimedOut",
        Level = LogLevel.Warning,
        Message = "Reading {ObjectName} timed out after {TimeoutMs} ms; " +
                  "process {ProcessId} discarded, a new one starts on the next request")]
    private partial void LogTimedOut(string objectName, double timeoutMs, int processId);

    [LoggerMessage(
        EventId = 1306,
        EventName = "Git.CatFileProcessExited",
        Level = LogLevel.Warning,
        Message = "git cat-file --batch (pid {ProcessId}) exited between requests " +
                  "with code {ExitCode}; starting a new one")]
    private partial void LogExitedBetweenRequests(int processId, int exitCode);

    [LoggerMessage(
        EventId = 1307,
        EventName = "Git.CatFileSessionStopped",
        Level = LogLevel.Debug,
        Message = "Stopped the cat-file session in {RepositoryPath}: " +
                  "{StartCount} process starts, {RequestCount} requests")]
    private partial void LogStopped(string repositoryPath, int startCount, long requestCount);

    [LoggerMessage(
        EventId = 1308,
        EventName = "Git.CatFileObjectTooLarge",
        Level = LogLevel.Debug,
        Message = "{ObjectName} is {ObjectType} {ObjectId} of {SizeBytes} bytes, " +
                  "over the limit of {MaxBytes}; content skipped in {ElapsedMs} ms")]
    private partial void LogObjectTooLarge(
        string objectName,
        string objectType,
        string objectId,
        long sizeBytes,
        long maxBytes,
        double elapsedMs);

    [LoggerMessage(
        EventId = 1309,
        EventName = "Git.CatFileStoppedAfterAnswer",
        Level = LogLevel.Debug,
        Message = "Cancellation, timeout or disposal came after the answer for {ObjectName} " +
                  "was read; answer kept, process {ProcessId} discarded")]
    private partial void LogStoppedAfterAnswer(string objectName, int processId);

    /// <summary>
    /// Exactly one shape is produced per exchange: Result alone, Result with Exit after a timeout,
    /// or Failure with Exit.
    /// </summary>
    private readonly record struct ExchangeOutcome(
        CatFileResult? Result,
        Exception? Failure,
        GitResult? Exit);

    public async ValueTask DisposeAsync()
    {
        // Only the first call disposes; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // Aborts an exchange a request is servicing right now.
        await _disposing.CancelAsync().ConfigureAwait(false);

        // Waits for the active request, which finds the process killed by then.
        await _gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            // Null when no request ever ran or the last exchange already discarded its process.
            if (_process is not null)
            {
                await DiscardAsync("disposed", alreadyKilled: false).ConfigureAwait(false);
            }

            LogStopped(_repositoryPath, _startCount, _requestCount);
        }
        finally
        {
            _disposing.Dispose();
            // The gate is released rather than kept, so calls queued on it wake up and throw
            // ObjectDisposedException at their second check.
            _gate.Release();
        }
    }
}
