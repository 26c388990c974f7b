using Avalonia.Controls;
using Graft.Gui.ViewModels;

namespace Graft.Gui.Views;

/// <summary>The Changes section: the changed files as list or tree, the selected file's diff, the commit form.</summary>
public sealed partial class ChangesView : UserControl
{
    public ChangesView() => InitializeComponent();

    /// <summary>The rows picked in the diff are the lines the stage button applies.</summary>
    private void OnLinesPicked(object? sender, SelectionChangedEventArgs e)
    {
        if (DataContext is ChangesViewModel changes && sender is ListBox list)
            changes.PickLines(list.SelectedItems?.OfType<DiffLineItem>() ?? []);
    }
}
