using Microsoft.Extensions.Logging;

namespace Graft.Application.Logging;

/// <summary>
/// Runtime control of diagnostic logging, shared by the GUI, the CLI, and any other front end.
/// </summary>
public interface ILogLevelControl
{
    /// <summary>The level configured at startup.</summary>
    LogLevel ConfiguredLevel { get; }

    /// <summary>The level currently in effect; <see cref="LogLevel.None"/> silences diagnostic logging.</summary>
    LogLevel Level { get; }

    /// <summary>True while the session is raised for diagnosing a problem.</summary>
    bool DiagnosticMode { get; set; }

    /// <summary>Changes the level for the running session.</summary>
    void SetLevel(LogLevel level);
}
