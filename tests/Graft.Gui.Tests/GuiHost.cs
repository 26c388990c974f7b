using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using Graft.Gui.Services;
using Graft.Gui.Themes;
using Graft.Logging;
using Microsoft.Extensions.DependencyInjection;
using Velopack;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Graft.Gui.Tests;

/// <summary>
/// The desktop program as Program.cs composes it, on Avalonia's headless platform drawn by Skia:
/// each test gets the services Program.ConfigureServices registers, over a data folder of its own,
/// and runs its steps on the UI thread.
/// </summary>
public static class GuiHost
{
    private static readonly Lazy<HeadlessUnitTestSession> Session = new(() => HeadlessUnitTestSession.StartNew(typeof(GuiHost)));
    private static ServiceProvider? _first;

    static GuiHost()
    {
        // Program.Main starts Velopack before anything else; the updater reads the locator it sets.
        VelopackApp.Build().SetArgs([]).Run();

        // The program's own git runs inherit this process's environment: like the test helper's,
        // they read no global or system config.
        var empty = Path.Combine(Directory.CreateTempSubdirectory("graft-gui-git-").FullName, "empty.gitconfig");
        File.WriteAllText(empty, string.Empty);
        Environment.SetEnvironmentVariable("GIT_CONFIG_GLOBAL", empty);
        Environment.SetEnvironmentVariable("GIT_CONFIG_NOSYSTEM", "1");
    }

    /// <summary>The services of a fresh start, with <c>GRAFT_DATA_DIR</c> pointing at a new folder.</summary>
    public static ServiceProvider NewServices()
    {
        Environment.SetEnvironmentVariable("GRAFT_DATA_DIR", Directory.CreateTempSubdirectory("graft-gui-data-").FullName);
        var services = new ServiceCollection();
        Program.ConfigureServices(services, GraftLogging.Configure(services, "gui", []));
        return services.BuildServiceProvider();
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        _first = NewServices();
        var builder = AppBuilder.Configure(() => new App(() => Program.CreateMainStartup(_first),
                _first.GetRequiredService<AvaloniaThemeApplier>(), _first.GetRequiredService<UnhandledExceptionHandler>()))
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
        // Each test sets the application up anew after Avalonia has let go of its UI thread. Work that
        // a previous test left running (a lock refresh, say) may post to Dispatcher.UIThread meanwhile,
        // and the first thread to ask becomes the UI thread: the test's own thread asks first, before
        // the platform is set up.
        var runtime = builder.RuntimePlatformServicesInitializer;
        return builder.UseRuntimePlatformSubsystem(() =>
        {
            _ = Dispatcher.UIThread;
            runtime?.Invoke();
        }, builder.RuntimePlatformServicesName ?? string.Empty);
    }

    /// <summary>Runs the steps on the UI thread of the headless application.</summary>
    /// <remarks>
    /// The session has no overload for a plain <see cref="Task"/>: a <c>Func&lt;Task&gt;</c> would
    /// bind to <c>Dispatch&lt;Task&gt;</c> and end at the steps' first await, so the steps are
    /// wrapped into a <c>Task&lt;bool&gt;</c> that ends when they do.
    /// </remarks>
    public static Task Run(Func<Task> steps) => Session.Value.Dispatch(async () =>
    {
        await steps();
        return true;
    }, CancellationToken.None);
}
