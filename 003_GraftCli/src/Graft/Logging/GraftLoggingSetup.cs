/*
 * Bundles the chosen log level, logging settings, level control, data and log directories, and an
 * optional file-sink error message.
 */
using Graft.Application.Logging;
using Graft.Application.Settings;

namespace Graft.Logging;

internal sealed record GraftLoggingSetup(
    LogLevelSelection Selection,
    LoggingSettings Settings,
    ILogLevelControl Control,
    string DataDirectory,
    string LogDirectory,
    string? FileSinkError
);
