using Avalonia.Controls;

namespace Graft.Gui.Views;

/// <summary>
/// PR triage view for the GUI.
/// </summary>
public partial class PullRequestsView : UserControl
{
    public PullRequestsView()
    {
        // Loads the XAML layout; named controls are unavailable before this call.
        InitializeComponent();
    }
}
