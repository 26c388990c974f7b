using Graft.Application.Settings;
using Microsoft.Extensions.Logging;

namespace Graft.Application.Logging;

/// <summary>
/// Decides the minimum log level for one invocation, ahead of the configuration file: command
/// line first, then the environment, then the settings file.
/// </summary>
public static class LogLevelResolver
{
    /// <summary>
    /// Environment variable consulted when no command-line level is given.
    /// </summary>
    public const string EnvironmentVariable = "GRAFT_LOG_LEVEL";

    /// <summary>
    /// The rejected list collects every unusable value it passed over, including a bad command-line
    /// value when the environment or settings end up deciding.
    /// </summary>
    public static LogLevelSelection Resolve(string? commandLineValue, string? environmentValue, LoggingSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        var rejected = new List<string>();

        if (TryParse(commandLineValue, rejected, out var level))
        {
            return new LogLevelSelection(level, LogLevelSource.CommandLine, rejected);
        }

        if (TryParse(environmentValue, rejected, out level))
        {
            return new LogLevelSelection(level, LogLevelSource.Environment, rejected);
        }

        // Settings are the last resort and are used without validation here.
        return new LogLevelSelection(settings.MinimumLevel, LogLevelSource.Settings, rejected);
    }

    /// <summary>Parses a level name, case-insensitively. Names are the enum's own, Trace through None.</summary>
    public static bool TryParseLevel(string? value, out LogLevel level)
    {
        // The out value is Trace whenever the method returns false, so callers must check the
        // result.
        level = LogLevel.Trace;

        var trimmed = value?.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return false;
        }

        // Names only, compared case-insensitively: "warning" matches, but a number such as "2"
        // does not.
        foreach (var candidate in Enum.GetValues<LogLevel>())
        {
            if (string.Equals(candidate.ToString(), trimmed, StringComparison.OrdinalIgnoreCase))
            {
                level = candidate;
                return true;
            }
        }

        return false;
    }

    /// <summary>Parses one source's value, and remembers it when it was there but unusable.</summary>
    private static bool TryParse(string? value, List<string> rejected, out LogLevel level)
    {
        if (TryParseLevel(value, out level))
        {
            return true;
        }

        // A null or empty value is "not specified", not a mistake worth reporting.
        if (!string.IsNullOrWhiteSpace(value))
        {
            // The value is stored trimmed, to match what was compared.
            rejected.Add(value.Trim());
        }

        return false;
    }
}
