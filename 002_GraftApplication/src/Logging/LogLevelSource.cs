namespace Graft.Application.Logging;

/// <summary>Where the configured diagnostic log level came from, so a front end can explain it.</summary>
public enum LogLevelSource
{
    /// <summary>Supplied on the command line.</summary>
    CommandLine,

    /// <summary>Supplied through the environment.</summary>
    Environment,

    /// <summary>Read from the settings.</summary>
    Settings,
}
