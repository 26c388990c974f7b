using System.Collections.Immutable;
using Graft.Application.Settings;
using Microsoft.Extensions.Logging;

namespace Graft.Application.Workspaces;

// Repository locations opened in the active workspace, stored with that
// workspace in the user settings.
//
// The history is bounded: at most one entry per distinct path (compared the
// way RepositoryPathKey compares them), the MaxUnpinned most recently opened
// unpinned entries, and every pinned entry besides. Without an active
// workspace the list is empty and changes are ignored. A failed save is
// logged rather than thrown.
public sealed partial class RecentRepositories
{
    // The cap on unpinned entries the history keeps.
    public const int MaxUnpinned = 15;

    private readonly UserSettingsStore _store;

    private readonly TimeProvider _time;

    private readonly ILogger<RecentRepositories> _logger;

    public RecentRepositories(
        UserSettingsStore store, ILogger<RecentRepositories> logger, TimeProvider? time = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(logger);
        _store = store;
        _logger = logger;
        _time = time ?? TimeProvider.System;
    }

    // Newest first, with pinned repositories before unpinned ones.
    public IReadOnlyList<RecentRepository> List() =>
        Order(_store.Load().ActiveWorkspaceSettings?.RecentRepositories
              ?? ImmutableArray<RecentRepository>.Empty);

    public void Add(string path)
    {
        var key = RepositoryPathKey.Normalize(path);
        Update(items =>
        {
            // Re-adding keeps an existing entry's pin; a new path starts unpinned.
            var entry = items.FirstOrDefault(i => SameKey(i.Path, key))
                ?? new RecentRepository(key, false, null);
            // The latest spelling of the path replaces the stored one.
            var updated = entry with { Path = key, LastOpened = _time.GetUtcNow() };
            return items.RemoveAll(i => SameKey(i.Path, key)).Add(updated);
        });
    }

    public void Remove(string path)
    {
        var key = RepositoryPathKey.Normalize(path);
        Update(items => items.RemoveAll(i => SameKey(i.Path, key)));
    }

    public void SetPinned(string path, bool pinned)
    {
        var key = RepositoryPathKey.Normalize(path);
        Update(items =>
        {
            // Pinning a path never added creates it, stamped as opened now.
            var entry = items.FirstOrDefault(i => SameKey(i.Path, key))
                ?? new RecentRepository(key, false, _time.GetUtcNow());
            var replaced = items.RemoveAll(i => SameKey(i.Path, key));
            // Unpinning an entry with MaxUnpinned newer unpinned ones drops it in the trim that
            // follows.
            return replaced.Add(entry with { Pinned = pinned });
        });
    }

    private static bool SameKey(string stored, string key) =>
        RepositoryPathKey.Comparer.Equals(stored, key);

    // Pinned first, each group the most recently opened first; never opened
    // sorts last.
    private static ImmutableArray<RecentRepository> Order(ImmutableArray<RecentRepository> items) =>
        [.. items
            .OrderByDescending(i => i.Pinned)
            .ThenByDescending(i => i.LastOpened ?? DateTimeOffset.MinValue)];

    /// <summary>
    /// Expects input already in Order's sequence, since the unpinned entries kept are simply the
    /// first MaxUnpinned met.
    /// </summary>
    private static ImmutableArray<RecentRepository> Trim(ImmutableArray<RecentRepository> ordered)
    {
        var unpinned = 0;
        var kept = ImmutableArray.CreateBuilder<RecentRepository>();
        foreach (var item in ordered)
        {
            // Pinned entries never reach the count, so with 20 unpinned entries the 16th onward
            // are dropped however many are pinned.
            if (!item.Pinned && ++unpinned > MaxUnpinned)
                continue;
            kept.Add(item);
        }
        return kept.ToImmutable();
    }

    private void Update(
        Func<ImmutableArray<RecentRepository>, ImmutableArray<RecentRepository>> change)
    {
        // Only I/O and access failures are logged and swallowed; any other exception reaches the
        // caller.
        try
        {
            // Stays 0 when there is no active workspace, so that case still logs an update of 0
            // entries.
            var count = 0;
            _store.Update(settings =>
            {
                if (settings.ActiveWorkspaceSettings is not { } workspace)
                    return settings;
                // Ordering comes before trimming so the oldest unpinned entries are the ones cut.
                var items = Trim(Order(change(workspace.RecentRepositories)));
                count = items.Length;
                var index = settings.Workspaces.IndexOf(workspace);
                return settings with
                {
                    Workspaces = settings.Workspaces.SetItem(
                        index, workspace with { RecentRepositories = items }),
                };
            });
            LogUpdated(count);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LogSaveFailed(ex);
        }
    }

    [LoggerMessage(EventId = 6820, EventName = "App.RecentUpdated", Level = LogLevel.Debug,
        Message = "Recent repositories updated, {Count} entries")]
    private partial void LogUpdated(int count);

    [LoggerMessage(EventId = 6821, EventName = "App.RecentSaveFailed", Level = LogLevel.Warning,
        Message = "Recent repositories could not be saved")]
    private partial void LogSaveFailed(Exception exception);
}
