using Graft.Application.Logging;
using Graft.Application.Settings;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace Graft.Logging;

/// <summary>
/// Configures Serilog for the Graft executables: a console sink always, plus a daily rolling log file sink unless logging is off.
/// </summary>
/// <remarks>
/// Logs are local machine data and never leave the machine: this is the only place the logging sinks are configured, and neither sink
/// has any network capability. Log records must not carry secrets, file contents, diff text, or prompt text - that is a call-site
/// responsibility this class cannot detect from the outside.
/// </remarks>
internal static partial class GraftLogging
{
    /// <summary>Names the environment variable that overrides the application data directory.</summary>
    public const string DataDirectoryVariable = "GRAFT_DATA_DIR";

    /// <summary>The number of daily log files retained before deleting the oldest.</summary>
    public const int RetainedFileCount = 14;

    /// <summary>
    /// The rolling sink inserts the date before the extension, which is why the probe builds its
    /// name the same way.
    /// </summary>
    private const string FileNamePattern = "graft-.log";
    private const string OutputTemplate =
        "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] [{App}:{ProcessId}] {SourceContext} {Message:lj}{NewLine}{Exception}";

    /// <summary>Resolves the effective level, builds the Serilog logger, and registers logging with the host.</summary>
    /// <param name="services">The service collection the host builder populated with Graft bindings.</param>
    /// <param name="appName">The executable name, written into every record so mixed sources stay separable.</param>
    /// <param name="args">The process arguments, searched for <c>--log-level</c> ahead of normal parsing.</param>
    /// <returns>What was configured.</returns>
    public static GraftLoggingSetup Configure(IServiceCollection services, string appName, IReadOnlyList<string> args)
    {
        return Configure(services, appName, args, Environment.GetEnvironmentVariable(DataDirectoryVariable), Environment.GetEnvironmentVariable("GRAFT_LOG_LEVEL"));
    }

    /// <summary>Resolves the effective level, builds the Serilog logger, and registers logging with the host.</summary>
    /// <param name="services">The service collection the host builder populated with Graft bindings.</param>
    /// <param name="appName">The executable name, written into every record so mixed sources stay separable.</param>
    /// <param name="args">The process arguments, searched for <c>--log-level</c> ahead of normal parsing.</param>
    /// <param name="dataDirectory">The data directory override, normally taken from the environment.</param>
    /// <param name="environmentLevel">The <c>GRAFT_LOG_LEVEL</c> value, normally taken from the environment.</param>
    /// <returns>What was configured.</returns>
    public static GraftLoggingSetup Configure(IServiceCollection services, string appName, IReadOnlyList<string> args,
        string? dataDirectory, string? environmentLevel)
    {
        ArgumentNullException.ThrowIfNull(services);

        string directory = AppDataDirectory.Resolve(dataDirectory);
        string? commandLineLevel = LogLevelArguments.Find(args);

        UserSettings fileSettings = LoadSettings(directory, commandLineLevel, environmentLevel);
        LogLevelSelection selection = LogLevelResolver.Resolve(commandLineLevel, environmentLevel, fileSettings.Logging);

        // The switch starts at Information; the control is handed the resolved level and is what
        // moves the switch to it.
        var levelSwitch = new LoggingLevelSwitch(LogEventLevel.Information);
        var control = new SerilogLogLevelControl(levelSwitch, selection.Level);

        string logDirectory = Path.Combine(directory, "logs");
        Logger logger = CreateLogger(appName, levelSwitch, selection.Level, fileSettings.Logging, logDirectory, out string? fileSinkError);

        services.AddLogging(builder =>
        {
            // Other providers are removed so every record passes through the one Serilog pipeline
            // and its sinks.
            builder.ClearProviders();
            // The host filter stays fully open so the Serilog level switch and per-source
            // overrides alone decide what is written.
            builder.SetMinimumLevel(LogLevel.Trace);
            // dispose: true ties the Serilog logger's lifetime to the host's logger provider,
            // which flushes the file sink on shutdown.
            builder.AddSerilog(logger, dispose: true);
        });
        services.AddSingleton<ILogLevelControl>(control);

        return new GraftLoggingSetup(selection, fileSettings.Logging, control, directory, logDirectory, fileSinkError);
    }

    /// <summary>Writes the startup records.</summary>
    public static void LogStartup(ILogger logger, GraftLoggingSetup setup)
    {
        LogConfigured(logger, setup.Selection.Level, setup.Selection.Source, setup.LogDirectory);
        // Each rejected value gets its own warning so a mistyped level name is visible instead of
        // silently ignored.
        foreach (string rejected in setup.Selection.Rejected)
        {
            LogLevelRejected(logger, rejected);
        }
        if (setup.FileSinkError is not null)
        {
            LogFileUnavailable(logger, setup.LogDirectory, setup.FileSinkError);
        }
    }

    [LoggerMessage(EventId = 6010, EventName = "App.LoggingConfigured", Level = LogLevel.Information, Message = "Logging configured: level {Level} from {Source}, files in {LogDirectory}")]
    private static partial void LogConfigured(ILogger logger, LogLevel level, LogLevelSource source, string logDirectory);

    [LoggerMessage(EventId = 6011, EventName = "App.LogLevelRejected", Level = LogLevel.Warning, Message = "Log level value {Value} is not a level name and was ignored")]
    private static partial void LogLevelRejected(ILogger logger, string value);

    [LoggerMessage(EventId = 6012, EventName = "App.LogFileUnavailable", Level = LogLevel.Warning, Message = "Log files in {LogDirectory} are unavailable, logging to stderr only: {Reason}")]
    private static partial void LogFileUnavailable(ILogger logger, string logDirectory, string reason);

    private static UserSettings LoadSettings(string directory, string? commandLineLevel, string? environmentLevel)
    {
        string settingsPath = new UserSettingsStore(directory, NullLogger<UserSettingsStore>.Instance).FilePath;
        // With no settings file there is nothing to load and no store messages to route, so the
        // bootstrap logger is skipped.
        if (!File.Exists(settingsPath))
        {
            return new UserSettings();
        }

        // Settings are not loaded yet, so this pass uses empty settings only to decide how loudly
        // the settings load itself may log.
        LogLevelSelection preliminary = LogLevelResolver.Resolve(commandLineLevel, environmentLevel, new LoggingSettings());
        ILoggerFactory bootstrapFactory;
        // An explicit command-line or environment level of None silences even the settings store's
        // own load messages; with no explicit level, store messages still appear at Information.
        if (preliminary.Source != LogLevelSource.Settings && preliminary.Level >= LogLevel.None)
        {
            bootstrapFactory = NullLoggerFactory.Instance;
        }
        else
        {
            // Raises the bootstrap floor only when an explicit level is stricter than Information,
            // so an explicit Debug or Trace never makes settings loading noisier than Information.
            LogLevel storeLevel = preliminary.Source != LogLevelSource.Settings && preliminary.Level > LogLevel.Information
                ? preliminary.Level
                : LogLevel.Information;
            Logger bootstrap = new LoggerConfiguration()
                .MinimumLevel.Is(SerilogLogLevelControl.ToSerilog(storeLevel))
                .WriteTo.Console(restrictedToMinimumLevel: LogEventLevel.Verbose, formatProvider: System.Globalization.CultureInfo.InvariantCulture,
                    standardErrorFromLevel: LogEventLevel.Verbose, theme: null)
                .CreateLogger();
            bootstrapFactory = LoggerFactory.Create(builder =>
                builder.SetMinimumLevel(LogLevel.Trace).AddSerilog(bootstrap, dispose: true));
        }
        // Disposing the factory also disposes the bootstrap Serilog logger, because it was added
        // with dispose: true.
        using (bootstrapFactory)
        {
            return new UserSettingsStore(directory, bootstrapFactory.CreateLogger<UserSettingsStore>()).Load();
        }
    }

    /// <summary>
    /// Opens one log file for writing, proving permission before the sink is attached. A filesystem sink neither throws nor runs
    /// its failure hook when its file cannot be opened - it stops writing and logs the failure through Serilog's own internal
    /// logger, which points nowhere. Probing first is what lets the stderr-only fallback below be reached at all.
    /// </summary>
    private static void ProbeLogFile(string logDirectory)
    {
        Directory.CreateDirectory(logDirectory);
        // The name is built as graft- plus the local date plus .log, matching the daily file the
        // rolling sink writes, e.g. graft-20250102.log.
        string fileName = "graft-" + DateTime.Now.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture) + ".log";
        using FileStream stream = new(Path.Combine(logDirectory, fileName), FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite);
    }

    private static Logger CreateLogger(string appName, LoggingLevelSwitch levelSwitch, LogLevel level, LoggingSettings settings, string logDirectory,
        out string? fileSinkError)
    {
        Logger BuildCore(bool withFile, bool applyOverrides)
        {
            LoggerConfiguration configuration = new LoggerConfiguration()
                .MinimumLevel.ControlledBy(levelSwitch);
            if (applyOverrides)
            {
                foreach ((string source, LogLevel overrideLevel) in settings.Overrides)
                {
                    configuration.MinimumLevel.Override(source, SerilogLogLevelControl.ToSerilog(overrideLevel));
                }
            }
            configuration
                .Enrich.WithProperty("App", appName)
                .Enrich.WithProperty("ProcessId", Environment.ProcessId)
                .WriteTo.Console(restrictedToMinimumLevel: LogEventLevel.Verbose, outputTemplate: OutputTemplate,
                    formatProvider: System.Globalization.CultureInfo.InvariantCulture, standardErrorFromLevel: LogEventLevel.Verbose, theme: null);
            if (withFile)
            {
                configuration.WriteTo.File(Path.Combine(logDirectory, FileNamePattern),
                    restrictedToMinimumLevel: LogEventLevel.Verbose,
                    outputTemplate: OutputTemplate,
                    formatProvider: System.Globalization.CultureInfo.InvariantCulture,
                    fileSizeLimitBytes: 1L * 1024 * 1024 * 1024,
                    shared: true,
                    rollingInterval: RollingInterval.Day,
                    retainedFileCountLimit: RetainedFileCount);
            }
            return configuration.CreateLogger();
        }

        fileSinkError = null;
        // A level of None builds a console-only logger without overrides, so no log directory is
        // created or probed when logging is off.
        if (level >= LogLevel.None)
        {
            // Overrides are skipped here so a per-source override cannot write records while
            // logging is off.
            return BuildCore(withFile: false, applyOverrides: false);
        }
        try
        {
            // Probing first turns an unwritable directory into an exception here, because the file
            // sink would otherwise fail without reporting it.
            ProbeLogFile(logDirectory);
            return BuildCore(withFile: true, applyOverrides: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only the message is kept; LogStartup reports it as a warning after the host logger
            // exists.
            fileSinkError = ex.Message;
            // Overrides still apply in the fallback so console output matches what the file would
            // have received.
            return BuildCore(withFile: false, applyOverrides: true);
        }
    }
}
