/*
 * Closes the window when its editor view model requests it and starts refreshing that model's
 * hand-in data once it becomes the data context. A picked executor is assigned from the clicked
 * button's Tag.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;

namespace Graft.Modules.Agents.Tasks;

/// <summary>Code-behind for <c>AgentTaskWindow.axaml</c>.</summary>
public partial class AgentTaskWindow : Window
{
    public AgentTaskWindow() => InitializeComponent();

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is AgentTaskEditorViewModel vm)
        {
            vm.CloseRequested += (_, _) => Close();
            // The refresh task is discarded and not awaited.
            _ = vm.HandIn.RefreshAsync();
        }
    }

    private void OnExecutorPicked(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: AgentProfile profile } btn || DataContext is not AgentTaskEditorViewModel vm) return;
        // Closes the popup containing the button, if there is one, before assigning.
        btn.FindLogicalAncestorOfType<Avalonia.Controls.Primitives.Popup>()?.Close();
        vm.AssignCommand.Execute(profile);
    }
}
