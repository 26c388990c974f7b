using Avalonia.Controls;

namespace Graft.Gui.Views;

/// <summary>
/// Code-behind for <see cref="StashView"/>.
/// </summary>
public partial class StashView : UserControl
{
    /// <summary>
    /// Layout and bindings live in StashView.axaml, typed to StashViewModel.
    /// </summary>
    public StashView()
    {
        // Loads the XAML; named controls are null until this runs.
        InitializeComponent();
    }
}
