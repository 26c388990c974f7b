using System;
using System.Collections.Generic;
using Graft.Application.Workspaces;

namespace Graft.Application.Navigation;

/// <summary>
/// Browser-like back/forward history over <see cref="NavigationLocation"/>s, bounded to
/// <see cref="Capacity"/> entries. Pure state — entries whose repository is gone can be
/// dropped via <see cref="Remove"/>.
/// </summary>
public sealed class NavigationHistory
{
    /// <summary>The number of visits retained when none is specified.</summary>
    public const int DefaultCapacity = 100;

    private readonly List<NavigationLocation> _entries = new();
    /// <summary>
    /// -1 means empty; otherwise an index into _entries.
    /// </summary>
    private int _index = -1;

    /// <summary>Creates a history retaining at most <paramref name="capacity"/> visits (oldest dropped first).</summary>
    public NavigationHistory(int capacity = DefaultCapacity)
    {
        // A capacity of zero would evict every visit as soon as it is added.
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        Capacity = capacity;
    }

    /// <summary>The maximum number of retained visits.</summary>
    public int Capacity { get; }

    /// <summary>The current location, or <see langword="null"/> when the history is empty.</summary>
    public NavigationLocation? Current => _index >= 0 ? _entries[_index] : null;

    /// <summary>Whether there is at least one older visit to go back to.</summary>
    public bool CanGoBack => _index > 0;

    /// <summary>Whether there is at least one newer visit to go forward to.</summary>
    public bool CanGoForward => _index >= 0 && _index < _entries.Count - 1;

    /// <summary>
    /// Records a visit. Navigating to <see cref="Current"/> again is a no-op (repeated refreshes
    /// don't flood the history); navigating elsewhere after going back discards the forward entries.
    /// </summary>
    public void Navigate(NavigationLocation location)
    {
        ArgumentNullException.ThrowIfNull(location);
        // Record equality compares repository, section and item by value, so an equal location
        // built elsewhere still counts as a repeat.
        if (location == Current)
            return;
        // Drops any forward entries beyond the current index; with an empty history (_index -1)
        // this clears nothing because the count works out to zero.
        _entries.RemoveRange(_index + 1, _entries.Count - _index - 1);
        _entries.Add(location);
        // Only one entry can be over capacity per call, so removing the oldest once restores the
        // bound; the new index is then the last slot either way.
        if (_entries.Count > Capacity)
            _entries.RemoveAt(0);
        _index = _entries.Count - 1;
    }

    /// <summary>Steps back to the previous visit and returns it, or <see langword="null"/> when there is nothing older.</summary>
    public NavigationLocation? Back() => CanGoBack ? _entries[--_index] : null;

    /// <summary>Steps forward to the next visit and returns it, or <see langword="null"/> when there is nothing newer.</summary>
    public NavigationLocation? Forward() => CanGoForward ? _entries[++_index] : null;

    /// <summary>
    /// Drops every visit to <paramref name="repository"/> (matched by <see cref="RepositoryPathKey.Comparer"/>).
    /// Removed entries at or before <see cref="Current"/> shift it back by the number removed; if
    /// <see cref="Current"/> itself is removed the previous visit (or, when none is older, the first
    /// remaining one, or an empty history) takes its place.
    /// </summary>
    public void Remove(string repository)
    {
        ArgumentNullException.ThrowIfNull(repository);
        int removedBeforeCurrent = 0;
        // Walks backwards so RemoveAt doesn't shift entries not yet visited.
        for (int i = _entries.Count - 1; i >= 0; i--)
        {
            if (!RepositoryPathKey.Comparer.Equals(_entries[i].Repository, repository))
                continue;
            _entries.RemoveAt(i);
            // Counts removals at or before the current index, including the current entry itself;
            // e.g. index 3 with entries 1 and 3 removed moves it to 1.
            if (i <= _index)
                removedBeforeCurrent++;
        }
        _index -= removedBeforeCurrent;
        if (_entries.Count == 0)
            _index = -1;
        else if (_index < 0)
            _index = 0;
    }
}
