using Avalonia.Controls;
using Avalonia.Interactivity;
using Graft.Gui.ViewModels;

namespace Graft.Gui;

public sealed partial class LicenseWindow : Window
{
    /// <summary>For the XAML loader (and the previewer); the app passes the licence model.</summary>
    public LicenseWindow()
    {
        InitializeComponent();
        // Attach after InitializeComponent, since the TitleBar field is only set once the XAML is
        // loaded.
        WindowChrome.Attach(this, TitleBar);
    }

    public LicenseWindow(LicenseViewModel license)
        : this()
    {
        DataContext = license;
    }

    /// <summary>
    /// Quit and Continue both just close; the caller reads the license state itself.
    /// </summary>
    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
