namespace Graft.Gui.Mvvm;

/// <summary>
/// Brings an observable list onto the contents of a canonical sequence while
/// keeping it <i>the same list</i> whenever possible.
///
/// Mutating in place (Move / Insert / RemoveAt) keeps the items that stay as
/// the same instances, so a bound grid only has to deal with what actually
/// changed instead of rebuilding every row.
///
/// A rewrite that would change more than <see cref="BulkThreshold"/> items goes
/// out as one bulk Reset instead.
/// </summary>
public static class ListSync
{
    /// <summary>
    /// Past this many changes, one Reset is cheaper than the chain of removes,
    /// inserts and moves.
    /// </summary>
    public const int BulkThreshold = 256;

    public static void Apply<T>(RangeObservableCollection<T> target, IReadOnlyList<T> wanted)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(wanted);

        // Nothing to do when the list already holds the sequence.
        if (SameSequence(target, wanted))
        {
            return;
        }

        // The items the list already holds and still wants are kept as they are.
        HashSet<T> wantedItems = new(wanted);

        // Counts the current items that survive; with T compared by default equality, a duplicate
        // in wanted counts only once in wantedItems.
        int kept = 0;
        foreach (T item in target)
        {
            if (wantedItems.Contains(item))
            {
                kept++;
            }
        }

        int dropped = target.Count - kept;
        int gained = wanted.Count - kept;
        // Example: 200 rows dropped and 100 gained make 300 changes, which is above 256, so one
        // Reset replaces them all.
        if (dropped + gained > BulkThreshold)
        {
            target.ReplaceAll(wanted);
            return;
        }

        // Highest index first: removing ahead of a later removal would shift it.
        for (int index = target.Count - 1; index >= 0; index--)
        {
            if (!wantedItems.Contains(target[index]))
            {
                target.RemoveAt(index);
            }
        }

        // After the removals the list holds only wanted items; owned tells an item that has to be
        // moved apart from one that has to be inserted.
        HashSet<T> owned = new(target);
        int moves = 0;

        for (int index = 0; index < wanted.Count; index++)
        {
            T item = wanted[index];

            // Positions before index already match wanted, so a match here means the item is in
            // place and no change is raised.
            if (index < target.Count && EqualityComparer<T>.Default.Equals(target[index], item))
            {
                // Already in place.
                continue;
            }

            int from = owned.Add(item) ? -1 : IndexFrom(target, item, index);
            if (from < 0)
            {
                target.Insert(index, item);
                continue;
            }

            // Moves are counted separately because the first threshold check only saw removals and
            // inserts; a heavy reorder still falls back to a Reset.
            if (++moves > BulkThreshold)
            {
                target.ReplaceAll(wanted);
                return;
            }

            // Already in the list further on: move it here.
            target.Move(from, index);
        }

        while (target.Count > wanted.Count)
        {
            target.RemoveAt(target.Count - 1);
        }
    }

    private static int IndexFrom<T>(RangeObservableCollection<T> target, T item, int start)
    {
        for (int index = start; index < target.Count; index++)
        {
            if (EqualityComparer<T>.Default.Equals(target[index], item))
            {
                return index;
            }
        }

        return -1;
    }

    private static bool SameSequence<T>(RangeObservableCollection<T> target, IReadOnlyList<T> wanted)
    {
        if (target.Count != wanted.Count)
        {
            return false;
        }

        for (int index = 0; index < wanted.Count; index++)
        {
            if (!EqualityComparer<T>.Default.Equals(target[index], wanted[index]))
            {
                return false;
            }
        }

        return true;
    }
}
