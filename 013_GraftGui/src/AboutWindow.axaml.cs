using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;

namespace Graft.Gui;

/// <summary>
/// An About window that closes from its Close button or the Escape key.
/// </summary>
public sealed partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        // The custom title bar drags the window; Escape closes it.
        WindowChrome.Attach(this, TitleBar, TitleBarContent);
        KeyDown += OnKeyDown;
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Marking Escape handled stops it from also reaching other handlers after the window closes.
    /// </summary>
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
        }
    }
}
