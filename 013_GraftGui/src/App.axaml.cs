using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Markup.Xaml;
using Avalonia.Themes.Fluent;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Styling;
using Avalonia.Threading;
using Graft.Gui.Diagnostics;
using Graft.Gui.Services;
using Graft.Gui.Themes;

namespace Graft.Gui;

/// <summary>The Avalonia <see cref="Application"/> that hosts Graft's GUI.</summary>
public sealed class App : Avalonia.Application
{
    private readonly Func<AppStartup> _createStartup;
    private readonly AvaloniaThemeApplier _themeApplier;
    private readonly UnhandledExceptionHandler _exceptionHandler;
    private readonly SingleInstance _instance;

    public App(Func<AppStartup> createStartup, AvaloniaThemeApplier themeApplier, UnhandledExceptionHandler exceptionHandler, SingleInstance? instance = null)
    {
        _createStartup = createStartup;
        _themeApplier = themeApplier;
        _exceptionHandler = exceptionHandler;
        _instance = instance!;
    }

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // The theme is applied before any window is created, so the first window already uses it.
        _themeApplier.Apply();

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // The startup is created here, after the theme is applied, and only for a classic
            // desktop lifetime.
            var startup = _createStartup();

            // Unhandled exceptions are reported through the startup's error callback on the UI thread.
            _exceptionHandler.Install(message =>
                Dispatcher.UIThread.Post(() => startup.ReportError(message)));

            // Kick off startup work once the window is up.
            startup.Window.Opened += async (_, _) => await startup.Opened();
            // Closed is synchronous, unlike Opened, so the startup's close work runs to completion
            // inside the event.
            startup.Window.Closed += (_, _) => startup.Closed();

            // Tray attachment, single-instance restore and benchmark need a MainWindow; any other
            // startup window skips them.
            if (startup.Window is MainWindow main)
            {
                Services.TrayPresence.Attach(this, main);

                // A second launch signals the resident process to bring its window forward.
                _instance?.Listen(() =>
                    Dispatcher.UIThread.Post(main.Restore));

                // Benchmark mode: exercise the UI once the window is open.
                if (UiBenchmark.RequestedOutput is { } benchmarkOutput)
                {
                    // The benchmark is hooked to Opened so it only runs once the main window is
                    // shown, after the startup's own Opened handler.
                    main.Opened += (_, _) => new UiBenchmark(main, benchmarkOutput).RunAsync();
                }
            }

            // Setting MainWindow hands the window to the desktop lifetime, which shows it.
            desktop.MainWindow = startup.Window;
        }

        base.OnFrameworkInitializationCompleted();
    }
}

/// <summary>
/// The startup-owned pieces the application drives: the main window plus callbacks for reporting
/// unhandled errors and for running work when the window opens and closes.
/// </summary>
public sealed record AppStartup(
    Avalonia.Controls.Window Window,
    Action<string> ReportError,
    Func<Task> Opened,
    Action Closed
);
