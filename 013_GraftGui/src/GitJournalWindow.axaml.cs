/*
 * Window code-behind that disposes its data context on close and copies selected journal rows, or
 * all entries when none are selected, to the clipboard.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Graft.Gui.ViewModels;

namespace Graft.Gui;

public sealed partial class GitJournalWindow : Window
{
    public GitJournalWindow()
    {
        InitializeComponent();
        WindowChrome.Attach(this, TitleBar, TitleBarContent);
    }

    /// <summary>
    /// Disposal happens only when the data context implements IDisposable.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        (DataContext as IDisposable)?.Dispose();
        base.OnClosed(e);
    }

    private async void OnCopyAsync(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var selected = JournalList.SelectedItems?.OfType<GitJournalItem>().ToList()
            ?? Array.Empty<GitJournalItem>().ToList();
        if (selected.Count == 0 && DataContext is GitJournalViewModel model)
            selected = model.Entries.ToList();
        // Nothing is copied when both the selection and the entries are empty, or when no
        // clipboard is available.
        if (selected.Count == 0 || Clipboard is not { } clipboard)
            return;
        await clipboard.SetTextAsync(string.Join(
            Environment.NewLine,
            selected.Select(row => row.Text)));
    }
}
