/*
 * Moves keyboard focus to the name box when the bound BranchesViewModel opens its branch or
 * worktree dialog, and lets Escape cancel whichever prompt is open. The data-context handler keeps
 * one subscription to the current view model's property changes, which drives the focus logic. The
 * key handler reads the same view model.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Graft.Gui.ViewModels;

namespace Graft.Gui.Views;

/// <summary>
/// Modal dialogs overlay.
/// </summary>
public partial class DialogsOverlay : UserControl
{
    private BranchesViewModel? _branches;

    public DialogsOverlay()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        KeyDown += OnKeyDown;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Unhooking the old view model before storing the new one keeps a replaced model from
        // still moving focus here.
        if (_branches is not null)
            _branches.PropertyChanged -= OnBranchesChanged;
        _branches = DataContext as BranchesViewModel;
        if (_branches is not null)
            _branches.PropertyChanged += OnBranchesChanged;
    }

    private void OnBranchesChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A dialog closing sets its property to null, so input stays null and focus is left alone.
        if (e.PropertyName is not ("BranchDialog" or "WorktreeDialog")) return;
        var input = e.PropertyName == "BranchDialog"
            ? (_branches?.BranchDialog is not null ? BranchNameBox : null)
            : (_branches?.WorktreeDialog is not null ? WorktreeNameBox : null);
        // Focus is queued on the UI dispatcher at Input priority instead of being set inside the
        // change notification.
        if (input is not null)
            Dispatcher.UIThread.Post(() => input.Focus(Avalonia.Input.NavigationMethod.Unspecified), DispatcherPriority.Input);
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape || _branches is null) return;
        // Each Escape press cancels one prompt, in this order: worktree dialog, then branch
        // dialog, then switch prompt. Setting Handled stops other handlers from acting on the key.
        if (_branches.WorktreeDialog is not null)
        {
            _branches.WorktreeDialog.CancelCommand.Execute(null);
            e.Handled = true;
            return;
        }
        if (_branches.BranchDialog is not null)
        {
            _branches.BranchDialog.CancelCommand.Execute(null);
            e.Handled = true;
            return;
        }
        if (_branches.IsSwitchPromptOpen)
        {
            _branches.CancelSwitchCommand.Execute(null);
            e.Handled = true;
        }
    }
}
