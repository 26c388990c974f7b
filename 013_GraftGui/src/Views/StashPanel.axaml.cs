/*
 * Avalonia user control whose content is defined in its paired markup.
 */
using Avalonia.Controls;

namespace Graft.Gui.Views;

public partial class StashPanel : UserControl
{
    public StashPanel()
    {
        // Builds the control's child tree from that markup.
        InitializeComponent();
    }
}
