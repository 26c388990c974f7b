using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Graft.Gui.ViewModels;
namespace Graft.Gui.Views
{
    public partial class BranchesPage : UserControl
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
    }
}
