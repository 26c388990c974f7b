using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.LogicalTree;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Graft.Gui.ViewModels;

namespace Graft.Gui.Views;

/// <summary>
/// Code-behind for <see cref="BranchPopoverView"/>.
///
/// All real logic lives in <see cref="BranchPopoverViewModel"/>.
/// This file only handles the Avalonia-specific bits:
/// focus and keyboard navigation.
/// </summary>
public partial class BranchPopoverView : UserControl {
    public BranchPopoverView() {
        InitializeComponent();

        // Arrow keys + Enter + Escape live on the search box so
        // they work regardless of which row holds logical focus.
        SearchBox.KeyDown += OnSearchKeyDown;

        // The view model asks to close (Escape, or a row ran its action): the popup that hosts
        // this view closes.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is BranchPopoverViewModel vm)
                vm.CloseRequested += (_, _) => this.FindLogicalAncestorOfType<Popup>()?.Close();
        };
    }

    // ── focus management ───────────────────────────────────────
    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e) {
        // Opened() runs before the deferred focus, so the search box's SelectAll covers the filter
        // text the reset leaves behind, and typing replaces it.
        base.OnAttachedToVisualTree(e);

        // Reset the VM and rebuild the list every time we open.
        (DataContext as BranchPopoverViewModel)?.Opened();

        // Defer focus one frame so the popup window is fully shown
        // before we steal key routing from the underlying window.
        Dispatcher.UIThread.Post(delegate { SearchBox.Focus(); SearchBox.SelectAll(); }, DispatcherPriority.Input);
    }

    // ── keyboard ───────────────────────────────────────────────
    private void OnSearchKeyDown(object? sender, KeyEventArgs e) {
        // Without a BranchPopoverViewModel every key, navigation keys included, passes through
        // unhandled to the TextBox.
        if (DataContext is not BranchPopoverViewModel vm)
            return;

        // Up and Down are handled here because a TextBox would otherwise move its caret on them;
        // Enter and Escape are kept from bubbling to the window.
        switch (e.Key) {
            case Key.Down:
                vm.MoveHighlight(+1);
                break;
            case Key.Up:
                vm.MoveHighlight(-1);
                break;
            case Key.Enter:
                vm.ActivateHighlighted();
                break;
            case Key.Escape:
                vm.Close();
                break;
            default:
                return; // let typing fall through to the TextBox
        }

        // Reached only for the four navigation keys, since default returns first.
        e.Handled = true;
    }
}
