/*
 * Avalonia user control whose constructor only loads its XAML-defined layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Graft.Gui.Views;

public partial class PipelinesPanel : UserControl
{
    public PipelinesPanel()
    {
        InitializeComponent();
    }
}
