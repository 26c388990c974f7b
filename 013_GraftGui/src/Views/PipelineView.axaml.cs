using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace Graft.Gui.Views;

public partial class PipelineView : UserControl
{
    /// <summary>
    /// Loads PipelineView.axaml, whose compiled bindings expect a PipelinesViewModel data context.
    /// </summary>
    public PipelineView() => InitializeComponent();
}
