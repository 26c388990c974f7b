/*
 * Keeps a Graft logging level and a Serilog level switch in step. The constructor pushes the
 * startup level into the switch. Every later change goes through Apply under a lock, so the cached
 * level and the switch's minimum are written together. Diagnostic mode is simply Trace versus
 * Information.
 */
using System.Threading;

using Graft.Application.Logging;

using Microsoft.Extensions.Logging;

using Serilog.Core;
using Serilog.Events;

namespace Graft.Logging;

/// <summary>
/// Adapts Serilog's <see cref="LoggingLevelSwitch"/> to Graft's logging-level control
/// service.
/// </summary>
internal sealed class SerilogLogLevelControl : ILogLevelControl
{
    private readonly LoggingLevelSwitch _switch;
    private readonly Lock _gate = new();
    private LogLevel _level;

    /// <summary>
    /// Initializes a serilog-backed logging-level control.
    /// </summary>
    /// <param name="levelSwitch">The selected Serilog level switch.</param>
    /// <param name="configuredLevel">The logging level resolved at startup.</param>
    public SerilogLogLevelControl(LoggingLevelSwitch levelSwitch, LogLevel configuredLevel)
    {
        _switch = levelSwitch;
        ConfiguredLevel = configuredLevel;
        _level = configuredLevel;
        _switch.MinimumLevel = ToSerilog(configuredLevel);
    }

    /// <inheritdoc />
    public LogLevel ConfiguredLevel { get; }

    /// <inheritdoc />
    public LogLevel Level
    {
        get
        {
            lock (_gate)
            {
                return _level;
            }
        }
    }

    /// <inheritdoc />
    public bool DiagnosticMode
    {
        get => Level is LogLevel.Trace;
        set
        {
            lock (_gate)
            {
                // Turning diagnostic mode off sets Information rather than restoring
                // ConfiguredLevel.
                Apply(value ? LogLevel.Trace : LogLevel.Information);
            }
        }
    }

    /// <inheritdoc />
    public void SetLevel(LogLevel level)
    {
        lock (_gate)
        {
            Apply(level);
        }
    }

    /// <summary>
    /// Any value outside the six named levels, such as None, maps to one above Fatal, a minimum
    /// that no Serilog event level reaches.
    /// </summary>
    internal static LogEventLevel ToSerilog(LogLevel level) => level switch
    {
        LogLevel.Trace => LogEventLevel.Verbose,
        LogLevel.Debug => LogEventLevel.Debug,
        LogLevel.Information => LogEventLevel.Information,
        LogLevel.Warning => LogEventLevel.Warning,
        LogLevel.Error => LogEventLevel.Error,
        LogLevel.Critical => LogEventLevel.Fatal,
        _ => LogEventLevel.Fatal + 1,
    };

    /// <summary>
    /// Callers hold _gate, so concurrent SetLevel and DiagnosticMode writes cannot interleave
    /// between these two assignments.
    /// </summary>
    private void Apply(LogLevel level)
    {
        _level = level;
        _switch.MinimumLevel = ToSerilog(level);
    }
}
