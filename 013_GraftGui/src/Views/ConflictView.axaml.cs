/*
 * Avalonia user control whose content is defined by its XAML markup.
 */
using Avalonia.Controls;

namespace Graft.Gui.Views;

public sealed partial class ConflictView : UserControl
{
    public ConflictView()
    {
        // Builds the markup's content; named child controls are usable only after this.
        InitializeComponent();
    }
}
