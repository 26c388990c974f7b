using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Graft.Modules.Agents.Controls;
using Graft.Modules.Agents.Models;

namespace Graft.Modules.Agents.Tasks;

public partial class AgentTasksView : UserControl
{
}
