/*
 * Avalonia user control whose content is defined by its paired XAML markup.
 */
using Avalonia.Controls;

namespace Graft.Gui.Views;

public partial class WelcomeView : UserControl
{
    /// <summary>
    /// InitializeComponent loads that markup, so it must run on construction.
    /// </summary>
    public WelcomeView() => InitializeComponent();
}
