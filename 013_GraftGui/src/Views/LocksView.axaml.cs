/*
 * Code-behind that passes the selections of two lists to the view model and copies the selected
 * paths to the clipboard. The selection handlers send the model only rows of the expected type, or
 * an empty array when there is no selection. The copy handlers join the paths with newlines and
 * write them through the window's clipboard.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Graft.Gui.ViewModels;

namespace Graft.Gui.Views;

public partial class LocksView : UserControl
{
    public LocksView() => InitializeComponent();

    /// <summary>
    /// This is null while DataContext is not a LocksViewModel, so every handler returns early.
    /// </summary>
    private LocksViewModel? Model => DataContext as LocksViewModel;

    private void OnProjectSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (Model is null) return;
        Model.SelectFiles(ProjectList.SelectedItems?.OfType<ProjectTreeRow>() ?? System.Array.Empty<ProjectTreeRow>());
    }

    private void OnLockSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (Model is null) return;
        Model.SelectRows(LockList.SelectedItems?.OfType<LockRowItem>() ?? System.Array.Empty<LockRowItem>());
    }

    private void OnCopyProjectPaths(object? sender, RoutedEventArgs e)
    {
        // The task is not awaited, so the handler returns before the clipboard write finishes.
        CopyAsync(ProjectList.SelectedItems?.OfType<ProjectTreeRow>().Select(r => r.Path));
    }

    private void OnCopyLockPaths(object? sender, RoutedEventArgs e)
    {
        CopyAsync(LockList.SelectedItems?.OfType<LockRowItem>().Select(r => r.Path));
    }

    private async Task CopyAsync(IEnumerable<string>? paths)
    {
        string text = paths is null ? string.Empty : string.Join(System.Environment.NewLine, paths);
        // When there is no selection, the clipboard is left unchanged.
        if (text.Length == 0) return;
        IClipboard? clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is not null) await clipboard.SetTextAsync(text);
    }
}
