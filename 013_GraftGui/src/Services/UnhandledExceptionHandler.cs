using Avalonia.Threading;
using Graft.Gui.Localization;
using Microsoft.Extensions.Logging;

namespace Graft.Gui.Services;

/// <summary>
/// Turns an exception that escaped the UI into a readable message instead of
/// letting it print a stack trace over whatever the user was doing.
///
/// Avalonia reports on the UI thread only; a faulted task nobody observed has no
/// thread of its own, so it is picked up where the platform finally collects it.
/// Everything is still logged.
/// </summary>
public sealed partial class UnhandledExceptionHandler : IDisposable
{
    /// <summary>
    /// Logging goes through the source-generated LogUnhandled below, so every path records the
    /// exception even when nothing is shown to the user.
    /// </summary>
    private readonly ILogger<UnhandledExceptionHandler> _logger;
    /// <summary>
    /// Stays null until Install runs; Handle still logs before that and simply shows nothing.
    /// </summary>
    private Action<string>? _report;

    public UnhandledExceptionHandler(ILogger<UnhandledExceptionHandler> logger) => _logger = logger;

    /// <param name="report">Shows a message to the user.</param>
    public void Install(Action<string> report)
    {
        ArgumentNullException.ThrowIfNull(report);
        _report = report;

        // Each handler is subscribed once per Install; calling Install twice would report every
        // exception twice, and Dispose removes only one subscription each.
        Dispatcher.UIThread.UnhandledException += OnDispatcherException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        AppDomain.CurrentDomain.UnhandledException += OnDomainException;
    }

    public void Dispose()
    {
        Dispatcher.UIThread.UnhandledException -= OnDispatcherException;
        TaskScheduler.UnobservedTaskException -= OnUnobservedTaskException;
        AppDomain.CurrentDomain.UnhandledException -= OnDomainException;
    }

    private void OnDispatcherException(object? sender, DispatcherUnhandledExceptionEventArgs e)
    {
        Handle("UI thread", e.Exception, report: true);
        // Marking it handled keeps the dispatcher running instead of letting the exception end the
        // process.
        e.Handled = true;
    }

    private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        Handle("Task", e.Exception, report: true);
        // SetObserved stops the runtime from treating the faulted task as an escalating failure;
        // it has already been logged and shown here.
        e.SetObserved();
    }

    /// <summary>
    /// A domain-level exception cannot be handled and the process is usually ending, so this one is
    /// only logged, never reported to the user.
    /// </summary>
    private void OnDomainException(object? sender, UnhandledExceptionEventArgs e) =>
        Handle("AppDomain", e.ExceptionObject as Exception, report: false);

    private void Handle(string source, Exception? exception, bool report)
    {
        LogUnhandled(source, exception);

        if (report)
        {
            // GetBaseException unwraps AggregateException and similar wrappers, so the user sees
            // the innermost message; "?" stands in when no Exception object came through.
            _report?.Invoke(Localizer.Current.Format("App.Unexpected", exception?.GetBaseException().Message ?? "?"));
        }
    }

    [LoggerMessage(EventId = 8030, EventName = "Gui.UnhandledException", Level = LogLevel.Error, Message = "Unhandled exception ({Source})")]
    private partial void LogUnhandled(string source, Exception? exception);
}
