/*
 * Shows a filterable list of actions and runs the one picked. Open takes a fresh snapshot from the
 * source callback, clears the query, filters and shows the palette. Every change to Query filters
 * again and selects the first match. Move steps the selection through the list, and Run closes the
 * palette before invoking the item.
 */
namespace Graft.Gui.ViewModels;

using Graft.Gui.Mvvm;

/// <summary>
/// Ctrl+P surface: each open filters the actions the window published and
/// runs whichever the user picks, so keyboard users reach every command the
/// toolbar offers without remembering its shortcut.
/// </summary>
public sealed class CommandPaletteViewModel : ViewModelBase
{
    /// <summary>
    /// Caps the number of matches shown.
    /// </summary>
    private const int MaxItems = 40;

    private readonly Func<IReadOnlyList<PaletteItem>> _source;
    private IReadOnlyList<PaletteItem> _all = [];
    private IReadOnlyList<PaletteItem> _items = [];
    private string _query = string.Empty;
    private bool _isOpen;
    private PaletteItem? _selected;

    public CommandPaletteViewModel(Func<IReadOnlyList<PaletteItem>> source)
    {
        _source = source;
        OpenCommand = new RelayCommand(Open);
        CloseCommand = new RelayCommand(() => IsOpen = false);
        RunCommand = new RelayCommand(RunSelected);
    }

    public RelayCommand OpenCommand { get; }
    public RelayCommand CloseCommand { get; }
    public RelayCommand RunCommand { get; }

    public bool IsOpen
    {
        get => _isOpen;
        private set => SetProperty(ref _isOpen, value);
    }

    public string Query
    {
        get => _query;
        set
        {
            if (SetProperty(ref _query, value ?? string.Empty))
            {
                Filter();
            }
        }
    }

    public IReadOnlyList<PaletteItem> Items
    {
        get => _items;
        private set => SetProperty(ref _items, value);
    }

    public PaletteItem? Selected
    {
        get => _selected;
        set => SetProperty(ref _selected, value);
    }

    public void Move(int delta)
    {
        if (_items.Count == 0)
        {
            return;
        }

        // With no selection the index starts at -1, so Move(1) selects the first item. Clamp stops
        // at the ends rather than wrapping: with 3 items and the last one selected, Move(1) gives
        // Clamp(3, 0, 2) = 2.
        var index = _selected is null ? -1 : IndexOf(_selected);
        Selected = _items[Math.Clamp(index + delta, 0, _items.Count - 1)];
    }

    public void Run(PaletteItem? item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // The palette is closed before the action runs, so it stays closed even if the action
        // throws.
        IsOpen = false;
        item.Run();
    }

    private void Open()
    {
        _all = _source();
        // Setting the field directly skips the setter's own Filter call, so filtering runs once.
        _query = string.Empty;
        OnPropertyChanged(nameof(Query));
        Filter();
        IsOpen = true;
    }

    private void RunSelected()
    {
        if (_selected is { } item)
        {
            Run(item);
        }
    }

    private void Filter()
    {
        // An item matches when every word appears in its Label or its Kind. An empty query yields
        // no words, and All is then true, so the first 40 actions are shown.
        var words = _query.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        Items = [.. _all
            .Where(i => words.All(w =>
                i.Label.Contains(w, StringComparison.OrdinalIgnoreCase) ||
                i.Kind.Contains(w, StringComparison.OrdinalIgnoreCase)))
            .Take(MaxItems)];
        Selected = Items.Count > 0 ? Items[0] : null;
    }

    private int IndexOf(PaletteItem item)
    {
        for (var index = 0; index < _items.Count; index++)
        {
            // Compares identity, not value equality.
            if (ReferenceEquals(_items[index], item))
            {
                return index;
            }
        }

        return -1;
    }
}
