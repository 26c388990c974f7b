using Graft.Application.Logging;
using Graft.Application.Settings;

namespace Graft.Logging;

/// <summary>
/// The startup logging configuration after settings and command-line overrides have
/// been resolved.
/// </summary>
/// <param name="Selection">The chosen level and its source.</param>
/// <param name="Settings">The application logging settings after saved settings and
/// command-line overrides are resolved.</param>
/// <param name="Control">Runtime control over the selected Serilog level switch.</param>
/// <param name="DataDirectory">The user data directory.</param>
/// <param name="LogDirectory">The log directory below the data directory.</param>
/// <param name="FileSinkError">Why the rolling file sink could not be installed, or
/// <see langword="null"/> when logs are written to a file.</param>
internal sealed record GraftLoggingSetup(
    LogLevelSelection Selection,
    LoggingSettings Settings,
    ILogLevelControl Control,
    string DataDirectory,
    string LogDirectory,
    string? FileSinkError);
