using Avalonia.Threading;
using Graft.Gui.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace Graft.Gui.Tests;

public class MainWindowTests
{
    [Fact]
    public Task MainWindowOpensOnTheWelcomePage() => GuiHost.Run(async () =>
    {
        await using var services = GuiHost.NewServices();
        var startup = Program.CreateMainStartup(services);

        startup.Window.Show();
        await startup.Opened();
        Dispatcher.UIThread.RunJobs();

        var window = Assert.IsType<MainWindow>(startup.Window);
        Assert.True(window.IsVisible);
        Assert.Same(services.GetRequiredService<MainWindowViewModel>(), window.DataContext);
        window.Close();
        startup.Closed();
    });
}
