/*
 * Keeps an in-memory copy of one repository's lock list and lets callers lock, unlock and look up
 * files against it. Every lock, unlock and refresh runs under a single one-slot semaphore, so only
 * one of them is in flight at a time, while lookups read the current snapshot without waiting. A
 * lock or unlock that ends in Ok or ServerError is followed by a refresh inside the same gated
 * section. That refresh replaces the snapshot, raises Changed and, when two successful lists in a
 * row show another user's lock gone, raises ReleasedByOthers.
 */
using Microsoft.Extensions.Logging;

namespace Graft.Application.Repositories;

using Graft.Core.Git;
using Graft.Core.Git.Status;

/// <summary>
/// Caches the repository's file locks, keyed by path, and serialises lock changes and refreshes.
/// </summary>
public sealed partial class LockService : ILockLookup, IDisposable
{
    private readonly string _repositoryPath;
    private readonly ILfsLockClient _client;
    private readonly GitAttributeReader _attributes;
    private readonly ILogger<LockService> _logger;
    /// <summary>
    /// One slot and not reentrant, so code already holding it must call RefreshCoreAsync rather
    /// than RefreshAsync, or it would wait on itself forever.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Replaced as a whole object and never mutated, so Find and Last read it without the gate and
    /// see either the old list or the new one, never a mix.
    /// </summary>
    private volatile Snapshot _snapshot = Snapshot.Empty;

    public LockService(
        string repositoryPath,
        ILfsLockClient client,
        GitAttributeReader attributes,
        ILogger<LockService> logger)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(attributes);
        ArgumentNullException.ThrowIfNull(logger);

        _repositoryPath = repositoryPath;
        _client = client;
        _attributes = attributes;
        _logger = logger;
    }

    /// <summary>Fires after every refresh of the lock list.</summary>
    public event EventHandler? Changed;

    /// <summary>Fires when a refresh sees a lock held by another user disappear.</summary>
    public event EventHandler<IReadOnlyList<string>>? ReleasedByOthers;

    /// <summary>
    /// Null until the first refresh completes, because Snapshot.Empty carries no result.
    /// </summary>
    public LockListResult? Last => _snapshot.Result;

    /// <summary>
    /// Backslashes become forward slashes before the lookup, so "art\hero.psd" finds a lock stored
    /// as "art/hero.psd". Letter case then follows the comparer chosen in Snapshot.From.
    /// </summary>
    public LockInfo? Find(string relativePath) => _snapshot.ByPath.TryGetValue(relativePath.Replace('\\', '/'), out LockInfo? lk) ? lk : null;

    public async Task<LockListResult> RefreshAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await RefreshCoreAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public Task<LockActionResult> LockAsync(string relativePath, CancellationToken cancellationToken) => ChangeAsync(relativePath, _client.LockAsync, cancellationToken);

    public Task<LockActionResult> UnlockAsync(string relativePath, bool force, CancellationToken cancellationToken) => ChangeAsync(relativePath, (repository, path, ct) => _client.UnlockAsync(repository, path, force, ct), cancellationToken);

    public Task<bool> IsLockableAsync(string relativePath, CancellationToken cancellationToken) => _attributes.IsLockableAsync(_repositoryPath, relativePath, cancellationToken);

    /// <summary>Others' locks on these entries.</summary>
    public IReadOnlyList<LockInfo> LockedByOthers(IEnumerable<StatusEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);

        return [.. entries
            .Select(e => Find(e.Path))
            .OfType<LockInfo>()
            .Where(l => l.IsMine is false)];
    }

    /// <summary>
    /// Locks every lockable change that is not locked yet, one file at a time,
    /// and returns each file's outcome.
    /// </summary>
    public async Task<IReadOnlyList<(string Path, LockActionResult Result)>>
        AutoLockAsync(IEnumerable<StatusEntry> entries, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(entries);

        var results = new List<(string, LockActionResult)>();

        // Where is lazy, so Find runs as each entry is reached, after earlier LockAsync calls have
        // already refreshed the snapshot. Entries of other kinds, and paths locked by anyone, are
        // skipped. If nothing qualifies, the result is an empty list.
        foreach (StatusEntry entry in entries.Where(e => e.Kind == StatusEntryKind.Ordinary && Find(e.Path) is null))
        {
            if (await IsLockableAsync(entry.Path, cancellationToken).ConfigureAwait(false))
            {
                results.Add((entry.Path, await LockAsync(entry.Path, cancellationToken).ConfigureAwait(false)));
            }
        }

        return results;
    }

    public void Dispose()
    {
        // Nothing to release.
    }

    private async Task<LockActionResult> ChangeAsync(string relativePath, Func<string, string, CancellationToken, Task<LockActionResult>> action, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The gate stays held across the client call and the refresh that follows, so no other
            // change or refresh can interleave and overwrite the snapshot in between.
            LockActionResult result = await action(_repositoryPath, relativePath, cancellationToken).ConfigureAwait(false);
            LogChanged(relativePath, result.Status);

            // Resync whatever the server said: a conflict means the cache was stale.
            if (result.Status is LockStatus.Ok or LockStatus.ServerError)
            {
                await RefreshCoreAsync(cancellationToken).ConfigureAwait(false);
            }

            return result;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<LockListResult> RefreshCoreAsync(CancellationToken cancellationToken)
    {
        LockListResult result = await _client.ListAsync(_repositoryPath, cancellationToken).ConfigureAwait(false);
        Snapshot previous = _snapshot;
        // The snapshot must be stored before the released check below, because Find there reads
        // _snapshot to test whether a previous lock still exists.
        _snapshot = Snapshot.From(result);
        LogRefreshed(result.Status, result.Locks.Count);
        // Handlers run synchronously while the gate is still held, so any lock, unlock or refresh
        // they start waits until this operation releases it.
        Changed?.Invoke(this, EventArgs.Empty);

        // Only a real success proves a lock is gone. A failed refresh isn't "all released".
        if (result.Status is LockStatus.Ok && previous.Result?.Status is LockStatus.Ok)
        {
            // For example, if the previous list holds another user's lock on "a.psd" and the new
            // list lacks it, released is ["a.psd"]. The user's own locks are never reported here.
            List<string> released = [.. previous.ByPath.Values
                .Where(l => l.IsMine is false && Find(l.Path) is null)
                .Select(l => l.Path)];

            if (released.Count > 0)
            {
                ReleasedByOthers?.Invoke(this, released);
            }
        }

        return result;
    }

    private sealed record Snapshot(LockListResult? Result, IReadOnlyDictionary<string, LockInfo> ByPath)
    {
        public static Snapshot Empty { get; } = new(null, new Dictionary<string, LockInfo>());

        /// <summary>Keyed the way the platform compares paths: Windows ordinal-ignore-case, elsewhere exact.</summary>
        public static Snapshot From(LockListResult result)
        {
            StringComparer comparer = OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
            Dictionary<string, LockInfo> byPath = new(comparer);
            foreach (LockInfo lk in result.Locks)
            {
                // Assigning through the indexer means a duplicate path keeps the last lock instead
                // of throwing.
                byPath[lk.Path] = lk;
            }
            return new Snapshot(result, byPath);
        }
    }

    [LoggerMessage(
        EventId = 6300,
        EventName = "App.LocksRefreshed",
        Level = LogLevel.Debug,
        Message = "Lock list refreshed: {Status}, {Count} locks")]
    private partial void LogRefreshed(LockStatus status, int count);

    [LoggerMessage(
        EventId = 6301,
        EventName = "App.LockChanged",
        Level = LogLevel.Information,
        Message = "Lock operation on {Path} finished: {Status}")]
    private partial void LogChanged(string path, LockStatus status);
}
