namespace Graft.Application.Repositories;

/// <summary>
/// A lazily-loaded result guarded by a version counter: <see cref="Invalidate"/> discards
/// it, and the next <see cref="GetAsync"/> reads afresh.
/// </summary>
/// <typeparam name="T">The cached value.</typeparam>
internal sealed class VersionedCache<T> {
    private readonly Lock _gate = new();
    private int _version;
    /// <summary>
    /// -1 never equals a version, since the counter starts at 0 and only rises, so the first call
    /// always reads.
    /// </summary>
    private int _cachedVersion = -1;
    private Task<T>? _cached;

    public void Invalidate() {
        using Lock.Scope _ = _gate.EnterScope();
        _version++;
    }

    public Task<T> GetAsync(Func<Task<T>> read, CancellationToken cancellationToken) {
        ArgumentNullException.ThrowIfNull(read);

        Task<T> cached;
        using (_gate.EnterScope()) {
            // A faulted or canceled read is retried instead of cached, so one transient failure
            // does not stick until the next invalidation.
            if (_cached is null || _cachedVersion != _version || _cached.IsFaulted || _cached.IsCanceled) {
                _cached = read();
                _cachedVersion = _version;
            }

            cached = _cached;
        }

        // Cancellation only stops this caller's wait; the shared read keeps running for other
        // callers.
        return cached.WaitAsync(cancellationToken);
    }
}
