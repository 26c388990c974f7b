using Avalonia.Controls;

namespace Graft.Gui;

public sealed partial class DiffWindow : Window
{
    public DiffWindow()
    {
        // Loads the markup; compiled bindings expect a DiffWindowViewModel as DataContext.
        InitializeComponent();
    }
}
