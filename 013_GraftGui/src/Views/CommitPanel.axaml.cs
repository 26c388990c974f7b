/*
 * Avalonia user control whose constructor loads its layout from the paired markup.
 */
using Avalonia.Controls;

namespace Graft.Gui.Views;

public sealed partial class CommitPanel : UserControl
{
    public CommitPanel()
    {
        InitializeComponent();
    }
}
