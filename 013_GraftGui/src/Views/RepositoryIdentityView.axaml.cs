using Avalonia.Controls;
using Graft.Gui.Localization;
using Graft.Gui.ViewModels;

namespace Graft.Gui.Views;

/// <summary>
/// Identity editor for the selected repository: an account picker and commit-identity overrides
/// (author name and e-mail), with a save action.
/// </summary>
public partial class RepositoryIdentityView : UserControl
{
    public RepositoryIdentityView()
    {
        // Loads the compiled AXAML layout; controls and bindings do not exist until this runs.
        InitializeComponent();
    }
}
