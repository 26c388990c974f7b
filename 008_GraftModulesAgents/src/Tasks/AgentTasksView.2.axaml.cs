/*
 * Avalonia user control whose constructor builds its layout from the matching XAML.
 */
using Avalonia.Controls;

namespace Graft.Modules.Agents.Tasks;

public partial class AgentTasksView : UserControl
{
    public AgentTasksView()
    {
        InitializeComponent();
    }
}
