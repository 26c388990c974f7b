using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Graft.Gui.Mvvm;

/// <summary>
/// An <see cref="ObservableCollection{T}"/> whose contents can be replaced with a single
/// <see cref="NotifyCollectionChangedAction.Reset"/> notification instead of one per item.
/// </summary>
public sealed class RangeObservableCollection<T> : ObservableCollection<T>
{
    public void ReplaceAll(IEnumerable<T> items)
    {
        ArgumentNullException.ThrowIfNull(items);

        // Throws when a CollectionChanged handler modifies the collection while a notification is
        // still running, as the base class does for its own edits.
        CheckReentrancy();

        // Going through Items raises no per-item events; the notifications
        // follow once, afterwards.
        Items.Clear();

        foreach (T item in items)
        {
            Items.Add(item);
        }

        // "Count" and "Item[]" are the property names the base class itself raises, and bindings
        // on the indexer listen for them.
        OnPropertyChanged(new PropertyChangedEventArgs("Count"));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}
