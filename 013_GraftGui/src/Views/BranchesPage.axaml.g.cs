using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Graft.Gui.ViewModels;
namespace Graft.Gui.Views
{
    public class BranchesPage : UserControl
    {
        public BranchesPage()
        {
            this.InitializeComponent();
        }
        private void OnRowDoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e)
        {
            if (DataContext is BranchesPageViewModel vm && vm.SwitchCommand.CanExecute(null))
                vm.SwitchCommand.Execute(null);
        }
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
            {
                global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
            }
        }
    }
}
