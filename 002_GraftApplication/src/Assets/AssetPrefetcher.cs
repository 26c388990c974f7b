using System.Diagnostics;
using Graft.Core.Git.Status;
using Microsoft.Extensions.Logging;

namespace Graft.Application.Assets;

/// <summary>
/// Parses the structured assets of the next diff in the background, so they open from the cache.
/// </summary>
/// <remarks>
/// <para>
/// Walking the working tree is an I/O job, so the prefetcher runs on its own task.
/// </para>
/// <para>
/// This class only decides <em>when</em> and <em>how much</em> is parsed: the whole batch carries a
/// time budget, a per-file and a per-batch byte limit, and going over the time budget ends the batch
/// rather than the app.
/// </para>
/// </remarks>
public sealed partial class AssetPrefetcher : IAsyncDisposable
{
    /// <summary>The longest one batch may run.</summary>
    public static readonly TimeSpan BatchTimeout = TimeSpan.FromMinutes(2);

    /// <summary>How many batches run at once.</summary>
    public const int Workers = 2;

    /// <summary>How many files one batch parses at most.</summary>
    public const int MaxFilesPerBatch = 32;

    /// <summary>The largest single file it will parse, in bytes.</summary>
    public const long MaxFileBytes = 64L * 1024 * 1024;

    /// <summary>The most total bytes one batch will parse, in bytes.</summary>
    public const long MaxBatchBytes = 256L * 1024 * 1024;

    /// <summary>The biggest the remembered set may grow before it is dropped.</summary>
    private const int MaxRemembered = 2048;

    private readonly AssetDiffService _assets;
    private readonly string _workTreeRoot;
    private readonly ILogger<AssetPrefetcher> _logger;
    private readonly CancellationTokenSource _stop = new();
    private readonly object _gate = new();

    /// <summary>What each candidate path was found as, so a file is parsed once per version.</summary>
    /// <remarks>
    /// What is remembered is the shape of the file — its length and timestamp — so a remembered file
    /// still gets parsed when it changes.
    /// </remarks>
    private readonly Dictionary<string, (long Length, long Ticks)> _done = new(StringComparer.Ordinal);

    private List<Candidate>? _pending;
    private bool _running;
    private bool _disposed;
    private Task _runner = Task.CompletedTask;

    public AssetPrefetcher(AssetDiffService assets, string workTreeRoot, ILogger<AssetPrefetcher> logger)
    {
        ArgumentNullException.ThrowIfNull(assets);
        ArgumentException.ThrowIfNullOrEmpty(workTreeRoot);
        ArgumentNullException.ThrowIfNull(logger);

        _assets = assets;
        _workTreeRoot = workTreeRoot;
        _logger = logger;
    }

    /// <summary>
    /// Offers the next diff's entries as candidates.
    /// </summary>
    /// <remarks>
    /// Returns after queueing: the parsing is the runner's job. Offering again before the batch ran
    /// replaces it, so stale work is not started, and in-flight parses complete.
    /// </remarks>
    public void Prefetch(IReadOnlyList<StatusEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);

        // Untracked and ignored entries, submodules and paths the asset service does not treat as
        // structured never become candidates. Sorting by length puts the smallest files first, so
        // the byte budget is spent on as many files as possible; a file that could not be read
        // sorts first with length 0.
        var candidates = entries
            .Where(e => e.Kind is not (StatusEntryKind.Untracked or StatusEntryKind.Ignored)
                        && !e.IsSubmodule
                        && _assets.IsStructured(e.Path))
            .Select(Describe)
            .OrderBy(c => c.Length)
            .Take(MaxFilesPerBatch)
            .ToList();

        lock (_gate)
        {
            // An empty offer leaves any pending batch in place rather than clearing it.
            if (_disposed || candidates.Count == 0)
            {
                return;
            }

            // Replacing the pending list is what makes a running batch see itself as superseded
            // and skip its remaining files.
            _pending = candidates;

            // A runner already looping will pick up the new pending batch itself; starting a
            // second one would break the single-runner rule that _running guards.
            if (_running)
            {
                return;
            }

            _running = true;
            _runner = Task.Run(RunAsync);
        }
    }

    /// <summary>Resolves once the queue has been drained and the runner is idle.</summary>
    /// <remarks>
    /// The runner keeps taking the pending batch until none is left, so awaiting it also waits for
    /// batches offered while it ran.
    /// </remarks>
    public Task WhenIdleAsync()
    {
        lock (_gate)
        {
            // Returns the current runner only; a runner started after this call is not awaited.
            return _runner;
        }
    }

    public async ValueTask DisposeAsync()
    {
        Task runner;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            // Setting _disposed under the lock stops Prefetch from starting a new runner after the
            // snapshot of _runner is taken.
            _disposed = true;
            _pending = null;
            runner = _runner;
        }

        // Cancel first, then await, so an in-flight batch ends promptly; the source is disposed
        // only after the runner can no longer read its token.
        await _stop.CancelAsync().ConfigureAwait(false);
        await runner.ConfigureAwait(false);
        _stop.Dispose();
    }

    private Candidate Describe(StatusEntry entry)
    {
        try
        {
            var info = new FileInfo(Path.Combine(_workTreeRoot, entry.Path));
            // A missing or unreadable file is described as (0, 0) rather than dropped, so it still
            // reaches the parser, which reports its own failure.
            return info.Exists
                ? new Candidate(entry, info.Length, info.LastWriteTimeUtc.Ticks)
                : new Candidate(entry, 0, 0);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new Candidate(entry, 0, 0);
        }
    }

    private async Task RunAsync()
    {
        try
        {
            while (true)
            {
                List<Candidate> batch;
                lock (_gate)
                {
                    // Clearing _running inside the same lock that finds no pending work closes the
                    // gap where Prefetch could queue a batch and see the runner still marked as
                    // running.
                    if (_pending is null)
                    {
                        _running = false;
                        return;
                    }

                    batch = _pending;
                    _pending = null;
                }

                await RunBatchAsync(batch).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested)
        {
            // Shutting down.
        }
        catch (Exception ex)
        {
            // A helper, never a user operation: a failure only ends the prefetch.
            LogBatchFailed(ex);
        }
        finally
        {
            lock (_gate)
            {
                // Reached on every exit path, including errors, so a failed runner never leaves
                // _running set and blocks later batches.
                _running = false;
            }
        }
    }

    private async Task RunBatchAsync(List<Candidate> batch)
    {
        // Linking to _stop lets shutdown cancel the batch, while CancelAfter gives it its own time
        // budget; the filter below tells the two apart.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
        budget.CancelAfter(BatchTimeout);

        long bytes = 0;
        var parsed = 0;
        LogBatchStarted(batch.Count);

        try
        {
            await Parallel.ForEachAsync(
                batch,
                new ParallelOptions { MaxDegreeOfParallelism = Workers, CancellationToken = budget.Token },
                async (candidate, token) =>
                {
                    // The byte check is a soft limit: up to Workers files already started can each
                    // add as much as MaxFileBytes past it, so a batch can end above MaxBatchBytes.
                    if (Volatile.Read(ref bytes) >= MaxBatchBytes || IsSuperseded() || IsDone(candidate))
                    {
                        return;
                    }

                    var entry = candidate.Entry;
                    try
                    {
                        // A renamed entry is read from its original path and cached under its new
                        // one.
                        var parsedBytes = await _assets
                            .PreParseWorkingCopyAsync(entry.OriginalPath ?? entry.Path, entry.Path, MaxFileBytes, token)
                            .ConfigureAwait(false);

                        Interlocked.Add(ref bytes, parsedBytes);
                        Interlocked.Increment(ref parsed);
                        // Only a successful parse is remembered, so a file that failed is tried
                        // again in the next batch.
                        MarkDone(candidate);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // One file that will not parse does not stop the batch.
                        LogFileFailed(entry.Path, ex);
                    }
                }).ConfigureAwait(false);

            var total = Interlocked.Read(ref bytes);
            LogBatchFinished(parsed, total);
        }
        catch (OperationCanceledException) when (!_stop.IsCancellationRequested)
        {
            // The budget ran out, not the app. The files already parsed stay cached.
            LogBatchTimedOut(parsed, batch.Count);
        }
    }

    private bool IsSuperseded()
    {
        lock (_gate)
        {
            return _pending is not null;
        }
    }

    private bool IsDone(Candidate candidate)
    {
        lock (_gate)
        {
            return _done.TryGetValue(candidate.Entry.Path, out var shape)
                && shape.Length == candidate.Length
                && shape.Ticks == candidate.Ticks;
        }
    }

    private void MarkDone(Candidate candidate)
    {
        lock (_gate)
        {
            // Clearing everything at the cap keeps memory bounded; the only cost is that some
            // unchanged files are parsed again.
            if (_done.Count >= MaxRemembered)
            {
                _done.Clear();
            }

            _done[candidate.Entry.Path] = (candidate.Length, candidate.Ticks);
        }
    }

    /// <summary>One file, sized so the batch can go smallest first.</summary>
    private sealed record Candidate(StatusEntry Entry, long Length, long Ticks);

    /// <summary>"Pre-parse of {FileCount} changed files started".</summary>
    [LoggerMessage(
        EventId = 6500, EventName = "App.PrefetchBatchStarted", Level = LogLevel.Debug,
        Message = "Pre-parse of {FileCount} changed files started")]
    private partial void LogBatchStarted(int fileCount);

    /// <summary>"Pre-parse finished: {ParsedCount} files, {Bytes} bytes".</summary>
    [LoggerMessage(
        EventId = 6501, EventName = "App.PrefetchBatchFinished", Level = LogLevel.Debug,
        Message = "Pre-parse finished: {ParsedCount} files, {Bytes} bytes")]
    private partial void LogBatchFinished(int parsedCount, long bytes);

    /// <summary>"Pre-parse stopped by its time budget after {ParsedCount} of {FileCount} files".</summary>
    [LoggerMessage(
        EventId = 6502, EventName = "App.PrefetchBatchTimedOut", Level = LogLevel.Information,
        Message = "Pre-parse stopped by its time budget after {ParsedCount} of {FileCount} files")]
    private partial void LogBatchTimedOut(int parsedCount, int fileCount);

    /// <summary>"Pre-parse of {Path} failed" — warning.</summary>
    [LoggerMessage(
        EventId = 6503, EventName = "App.PrefetchFileFailed", Level = LogLevel.Warning,
        Message = "Pre-parse of {Path} failed")]
    private partial void LogFileFailed(string path, Exception exception);

    /// <summary>"Pre-parse stopped by an error" — warning.</summary>
    [LoggerMessage(
        EventId = 6504, EventName = "App.PrefetchBatchFailed", Level = LogLevel.Warning,
        Message = "Pre-parse stopped by an error")]
    private partial void LogBatchFailed(Exception exception);
}
