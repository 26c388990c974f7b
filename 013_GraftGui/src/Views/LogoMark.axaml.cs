/*
 * Avalonia user control whose visual content is defined by its paired XAML markup.
 */
using Avalonia.Controls;

namespace Graft.Gui.Views;

public sealed partial class LogoMark : UserControl
{
    /// <summary>
    /// InitializeComponent loads that markup to build the control's children.
    /// </summary>
    public LogoMark() { InitializeComponent(); }
}
