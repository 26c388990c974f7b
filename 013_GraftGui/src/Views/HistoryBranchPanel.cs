using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace Graft.Gui.Views;

/// <summary>
/// The in-frame branch panel: a search box, then
/// the branch tree (repeated toggle headers + branch rows
/// with relation marks / lane dots). Double-click a branch row = Switch.
/// </summary>
public partial class HistoryBranchPanel : UserControl
{
    public HistoryBranchPanel()
    {
        InitializeComponent();
        Rows.DoubleTapped += OnRowsDoubleTapped;
    }

    private void OnRowsDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Only branch rows switch on double-click; headers, tags, "more" and worktree rows share
        // the template, and their nested buttons handle single clicks.
        if (e.Source is Control source &&
            source.DataContext is ViewModels.BranchListRow { IsBranch: true } row)
        {
            row.SwitchCommand.Execute(null);
            // Marked handled so the double-tap stops here.
            e.Handled = true;
        }
    }
}
