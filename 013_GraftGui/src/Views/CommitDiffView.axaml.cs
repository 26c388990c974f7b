/*
 * Avalonia user control whose constructor just loads its markup-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Graft.Gui.ViewModels;

namespace Graft.Gui.Views;

public partial class CommitDiffView : UserControl
{
    public CommitDiffView()
    {
        InitializeComponent();
    }
}
