using System;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Graft.Gui.Localization;
using Graft.Gui.Services;
using Graft.Gui.ViewModels;

namespace Graft.Gui.Views;

/// <summary>
/// The About page: the hero with logo mark, wordmark, version and tagline,
/// the copy-details and folder actions, the updates group, and the bundled
/// license notices. Code-behind is thin; it only drives the ViewModel.
/// </summary>
public sealed partial class AboutView : UserControl
{
    public AboutView() => InitializeComponent();

    /// <summary>
    /// Copies the details block to the clipboard and flips the &#8220;copied&#8221; label.
    /// </summary>
    private async void OnCopyDetailsAsync(object? sender, RoutedEventArgs e)
    {
        // Does nothing when the DataContext is not an AboutViewModel or the control is not yet
        // attached to a TopLevel with a clipboard, so a click before attachment is silently
        // ignored.
        if (DataContext is AboutViewModel about
            && TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard)
        {
            await clipboard.SetTextAsync(about.Details);
            // Set only after the await finishes, so the copied label appears only once the text is
            // actually on the clipboard.
            about.Copied = true;
        }
    }

    /// <summary>Opens the log folder in the platform file manager.</summary>
    private void OnOpenLogs(object? sender, RoutedEventArgs e) =>
        OpenFolder((DataContext as AboutViewModel)?.LogDirectory);

    /// <summary>Opens the data folder in the platform file manager.</summary>
    private void OnOpenData(object? sender, RoutedEventArgs e) =>
        OpenFolder((DataContext as AboutViewModel)?.DataDirectory);

    private static void OpenFolder(string? folder)
    {
        // Null or empty paths are skipped, so a ViewModel without a folder never reaches the
        // shell.
        if (!string.IsNullOrEmpty(folder))
        {
            ShellOpener.Open(folder);
        }
    }
}
