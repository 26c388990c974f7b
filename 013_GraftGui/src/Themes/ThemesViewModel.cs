using Graft.Gui.Mvvm;

namespace Graft.Gui.Themes;

/// <summary>The Themes use case: the available themes and the active one. Manual selection applies immediately and is persisted via the <see cref="ThemeService"/>.</summary>
public sealed class ThemesViewModel : ViewModelBase
 {
 private readonly ThemeService _service;

 public ThemesViewModel(ThemeService service)
    {
        _service = service;
        Items = service.Themes.Select(t => new ThemeItem(t)).ToList();
        // Assumes the catalog contains the current theme, which the service guarantees; First
        // throws otherwise.
        _selectedItem = Items.First(i => i.Id == service.Current.Id);
        service.Changed += (_, _) => Sync();
        service.ThemesChanged += (_, _) =>
        {
      // The catalog was rebuilt (a supplier could have arrived late or disappeared), the list mirrors that.

			Items = _service.Themes.Select(t => new ThemeItem(t)).ToList();
            // Falls back to the first item if the current theme is missing; this throws when the
            // catalog supplies no themes.
            _selectedItem = Items
              .FirstOrDefault(i => i.Id == _service.Current.Id) 
              ?? Items[0];
            OnPropertyChanged(nameof(Items));
            OnPropertyChanged(nameof(SelectedItem));
            OnPropertyChanged(nameof(CurrentName));
        };
    }

    /// <summary>All available themes.</summary>
    public IReadOnlyList<ThemeItem> Items { get; private set; }

    private ThemeItem _selectedItem;

    /// <summary>The active theme. Changing it switches the application's appearance right away and saves the choice.</summary>
    public ThemeItem SelectedItem
    {
        get => _selectedItem;
        set
        {
            // Null is ignored because list controls may push null while their items are replaced;
            // the service is only called when the value really changes.
            if (value is not null && SetProperty(ref _selectedItem, value))
            {
                _service.Select(value.Id);
                OnPropertyChanged(nameof(CurrentName));
            }
        }
    }

    /// <summary>The name of the selected theme.</summary>
		public string CurrentName => _selectedItem.Name;

private void Sync()
    {
    // Changed also fires after selections made here, in which case the ids already match and
    // nothing is raised again.
    if (_selectedItem.Id != _service.Current.Id)
        {
            _selectedItem = Items
              .FirstOrDefault(i => i.Id == _service.Current.Id) 
              ?? _selectedItem;
            OnPropertyChanged(nameof(SelectedItem));
            OnPropertyChanged(nameof(CurrentName));
        }
    }
}
