/*
 * Code-behind for the commit details view: tapping a file row runs the view model's open-diff
 * command, and the copy handler puts the commit hash on the clipboard.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Graft.Gui.ViewModels;

namespace Graft.Gui.Views;

public partial class CommitDetailsView : UserControl
{
    public CommitDetailsView()
    {
        InitializeComponent();
        FileList.Tapped += OnFileTapped;
    }

    CommitDetailsViewModel? ViewModel => DataContext as CommitDetailsViewModel;

    void OnFileTapped(object? sender, TappedEventArgs e)
    {
        // Only taps whose source is bound to a CommitFileItem open a diff; taps elsewhere in the
        // list do nothing.
        if (e.Source is Control { DataContext: CommitFileItem })
            ViewModel?.OpenDiffCommand.Execute(null);
    }

    void OnCopyHash(object? sender, RoutedEventArgs e)
        => _ = CopyAsync(ViewModel?.Commit?.Commit.Hash);

    async Task CopyAsync(string? text)
    {
        if (text is null) return;
        // If the control isn't attached to a top-level, there is no clipboard and nothing is
        // copied.
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is not null)
            await clipboard.SetTextAsync(text);
    }
}
