/*
 * Avalonia user control code-behind whose constructor loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace Graft.Gui.Views
{
    public partial class FileInspectorView : UserControl
    {
        public FileInspectorView()
        {
            // Builds the child controls from the paired XAML markup.
            InitializeComponent();
        }
    }
}
