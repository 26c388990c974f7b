using Graft.Core.Formats;
using Microsoft.Extensions.Logging;

namespace Graft.Core.Cache;

/// <summary>Which parse waits for which: the comparison on screen never queues behind a pre-parse.</summary>
public enum ParsePriority
{
    /// <summary>A parse someone is waiting for now.</summary>
    Current,

    /// <summary>A pre-parse; at most the cache's background limit of these run at once.</summary>
    Background,
}

/// <summary>Identifies one parse: the format that reads the bytes and the bytes' content identity.</summary>
public sealed record ModelCacheKey(string FormatId, string ContentId);

/// <summary>
/// Parsed models by content identity, so the same bytes are parsed once however often they are
/// compared. Requests for a key being parsed share that parse. Entries are charged the size the
/// caller gives and the least recently used go first once the capacity is passed. A parse that
/// fails with an exception or is cancelled is not kept.
/// </summary>
public sealed partial class ModelCache
{
    private readonly long _capacityBytes;
    private readonly ILogger<ModelCache> _logger;
    private readonly SemaphoreSlim _background;
    private readonly Lock _gate = new();
    private readonly Dictionary<ModelCacheKey, LinkedListNode<Entry>> _entries = new();
    private readonly LinkedList<Entry> _recency = new();
    private long _charged;

    public ModelCache(long capacityBytes, ILogger<ModelCache> logger, int maxBackgroundParses)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(capacityBytes);
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxBackgroundParses);
        _capacityBytes = capacityBytes;
        _logger = logger;
        _background = new SemaphoreSlim(maxBackgroundParses, maxBackgroundParses);
    }

    public Task<FormatParseResult> GetOrParseAsync(ModelCacheKey key, long sizeBytes, ParsePriority priority,
        Func<CancellationToken, Task<FormatParseResult>> parse, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(parse);
        Task<FormatParseResult> task;
        lock (_gate)
        {
            if (_entries.TryGetValue(key, out var found))
            {
                _recency.Remove(found);
                _recency.AddFirst(found);
                return found.Value.Parse.WaitAsync(cancellationToken);
            }

            task = RunAsync(priority, parse, cancellationToken);
            var node = _recency.AddFirst(new Entry(key, sizeBytes, task));
            _entries[key] = node;
            _charged += sizeBytes;
            EvictOverCapacity();
        }

        // A failed or cancelled parse leaves the cache, so the next request parses again.
        _ = task.ContinueWith(t => Forget(key, t), CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion, TaskScheduler.Default);
        return task.WaitAsync(cancellationToken);
    }

    private async Task<FormatParseResult> RunAsync(ParsePriority priority,
        Func<CancellationToken, Task<FormatParseResult>> parse, CancellationToken cancellationToken)
    {
        if (priority == ParsePriority.Current)
        {
            return await parse(cancellationToken).ConfigureAwait(false);
        }

        await _background.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await parse(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _background.Release();
        }
    }

    private void Forget(ModelCacheKey key, Task<FormatParseResult> parse)
    {
        lock (_gate)
        {
            if (_entries.TryGetValue(key, out var node) && node.Value.Parse == parse)
            {
                Remove(node);
            }
        }
    }

    // Called under the gate. The newest entry stays even when it alone is over the capacity.
    private void EvictOverCapacity()
    {
        while (_charged > _capacityBytes && _recency.Count > 1)
        {
            var oldest = _recency.Last!;
            Remove(oldest);
            LogEvicted(oldest.Value.Key.FormatId, oldest.Value.Key.ContentId, oldest.Value.SizeBytes);
        }
    }

    private void Remove(LinkedListNode<Entry> node)
    {
        _recency.Remove(node);
        _entries.Remove(node.Value.Key);
        _charged -= node.Value.SizeBytes;
    }

    [LoggerMessage(Level = LogLevel.Debug, Message = "Model cache evicted {FormatId}/{ContentId} ({SizeBytes} bytes)")]
    private partial void LogEvicted(string formatId, string contentId, long sizeBytes);

    private sealed record Entry(ModelCacheKey Key, long SizeBytes, Task<FormatParseResult> Parse);
}
