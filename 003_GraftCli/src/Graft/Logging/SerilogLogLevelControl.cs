/*
 * Drives a shared Serilog LoggingLevelSwitch from Microsoft.Extensions.Logging levels, so the
 * minimum level can change while the program runs. The constructor keeps the configured level and
 * pushes it onto the switch at once. SetLevel and the DiagnosticMode setter both go through Apply
 * under one lock, which keeps the cached level and the switch's minimum in step.
 */
using Graft.Application.Logging;
using Microsoft.Extensions.Logging;
using Serilog.Core;
using Serilog.Events;

namespace Graft.Logging;

internal sealed class SerilogLogLevelControl : ILogLevelControl
{
    private readonly LoggingLevelSwitch _switch;
    /// <summary>
    /// Serializes changes so _level and the switch's minimum are always updated together.
    /// </summary>
    private readonly Lock _gate = new();
    private LogLevel _level;

    public SerilogLogLevelControl(LoggingLevelSwitch levelSwitch, LogLevel configuredLevel)
    {
        _switch          = levelSwitch;
        ConfiguredLevel  = configuredLevel;
        _level           = configuredLevel;
        _switch.MinimumLevel = ToSerilog(configuredLevel);
    }

    public LogLevel ConfiguredLevel { get; }

    public LogLevel Level
    {
        get
        {
            using var _ = _gate.EnterScope();
            return _level;
        }
    }

    public bool DiagnosticMode
    {
        get => Level is LogLevel.Trace;
        // Turning diagnostic mode off sets Information, not ConfiguredLevel: for example, a
        // control configured at Warning, switched on and then off, ends at Information.
        set
        {
            using var _ = _gate.EnterScope();
            Apply(value ? LogLevel.Trace : LogLevel.Information);
        }
    }

    public void SetLevel(LogLevel level)
    {
        using var _ = _gate.EnterScope();
        Apply(level);
    }

    internal static LogEventLevel ToSerilog(LogLevel level) => level switch
    {
        LogLevel.Trace       => LogEventLevel.Verbose,
        LogLevel.Debug       => LogEventLevel.Debug,
        LogLevel.Information => LogEventLevel.Information,
        LogLevel.Warning     => LogEventLevel.Warning,
        LogLevel.Error       => LogEventLevel.Error,
        LogLevel.Critical    => LogEventLevel.Fatal,
        // Anything else (LogLevel.None) sits above Fatal, so nothing passes.
        _                    => LogEventLevel.Fatal + 1,
    };

    /// <summary>
    /// Every caller holds _gate before calling this.
    /// </summary>
    private void Apply(LogLevel level)
    {
        _level           = level;
        _switch.MinimumLevel = ToSerilog(level);
    }
}
