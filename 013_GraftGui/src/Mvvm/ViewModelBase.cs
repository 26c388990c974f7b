using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Graft.Gui.Mvvm;

/// <summary>
/// Base class for view models that notify the UI of property changes.
///
/// Notifications invoke <see cref="PropertyChanged" /> directly and synchronously.
/// </summary>
public abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raises <see cref="PropertyChanged"/> for <paramref name="propertyName"/>.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Assigns <paramref name="field"/> and reports <paramref name="propertyName"/> as changed, but<br />
    /// only when the value really changes. Returns whether it did.
    /// </summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Default equality compares values for value types and strings, but references for classes
        // that do not override Equals.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;

        // Raised only after the field is assigned, so a handler that reads the property sees the
        // new value.
        OnPropertyChanged(propertyName);

        return true;
    }

}
