/*
 * Builds the view control and loads its markup when constructed.
 */
using Avalonia.Controls;

namespace Graft.Gui.Views;

public sealed partial class LicenseView : UserControl
{
    public LicenseView()
    {
        InitializeComponent(true);
    }
}
