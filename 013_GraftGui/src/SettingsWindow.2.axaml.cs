/*
 * Builds this settings window's controls by loading its paired XAML markup at runtime.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Graft.Core.Text;
namespace Graft.Gui;
public sealed partial class SettingsWindow : Window
{
#pragma warning disable CA2011
    /// <summary>
    /// Controls defined in markup exist only after this load runs.
    /// </summary>
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
#pragma warning restore CA2011
}
