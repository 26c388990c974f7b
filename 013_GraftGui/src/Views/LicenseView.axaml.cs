using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Converters;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using CompiledAvaloniaXaml;
using Graft.Gui.Localization;
namespace Graft.Gui.Views;
partial class LicenseView: UserControl
{
    /// <summary>
    /// Initializes the component.
    /// </summary>
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    [ExcludeFromCodeCoverage]
    public void InitializeComponent(
#if !_AVALONIA_TARGET_TYPE_IS_UNSPECIFIED
        bool loadXaml = true
#else
bool loadXaml
#endif
    )
    {
        if (loadXaml)
        {
#if !_COMPILED_AVALONIA_XAML_SUPPORTS_DIRECT_TYPE
            AvaloniaXamlLoader.Load(this);
#else

            AvaloniaXamlLoader.Load(this, new Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeContextV3 { IsDesignMode = Avalonia.Controls.Design.IsDesignMode });
#endif
        }
    }
}
