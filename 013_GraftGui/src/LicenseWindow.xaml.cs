using Avalonia.Controls;
using Avalonia.Interactivity;
using Graft.Gui.ViewModels;

namespace Graft.Gui;

public sealed partial class LicenseWindow : Window
{
    public LicenseWindow(LicenseViewModel license)
    {
        InitializeComponent();
        // Attach after InitializeComponent, since the TitleBar field is only set once the XAML is
        // loaded.
        WindowChrome.Attach(this, TitleBar);
        DataContext = license;
    }

    /// <summary>
    /// Quit and Continue both just close; the caller reads the license state itself.
    /// </summary>
    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
