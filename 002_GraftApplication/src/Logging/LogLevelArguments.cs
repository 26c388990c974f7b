namespace Graft.Application.Logging;

/// <summary>
/// Reads the log-level flags out of command-line arguments, leaving the rest of a command tree's
/// own syntax untouched — these flags may sit in front of a subcommand or at the end of the line.
/// </summary>
public static class LogLevelArguments
{
    /// <summary>
    /// The level the invocation asked for, for feeding into
    /// <see cref="LogLevelResolver"/> as its command-line value. Null when the user said nothing
    /// this way, which leaves the environment variable and settings in play below it.
    ///
    /// <c>--verbose</c> is shorthand for <c>--log-level Trace</c>. A level given explicitly wins
    /// over <c>--verbose</c>.
    /// </summary>
    public static string? Find(IReadOnlyList<string> args)
    {
        ArgumentNullException.ThrowIfNull(args);

        string? fromFlag = null;
        var verbose = false;

        // Later flags overwrite earlier ones, so the last --log-level on the line wins.
        for (var i = 0; i < args.Count; i++)
        {
            var arg = args[i];
            if (arg == "--log-level")
            {
                // A flag with nothing after it is itself the mistake to report, not a reason to
                // quietly go on and parse whatever follows.
                fromFlag = i + 1 < args.Count ? args[++i] : string.Empty;
            }
            else if (arg.StartsWith("--log-level=", StringComparison.Ordinal))
            {
                fromFlag = arg["--log-level=".Length..];
            }
            else if (arg == "--verbose")
            {
                verbose = true;
            }
        }

        // `--log-level` without a value still counts as the user speaking, so it cannot be
        // mistaken for "not specified" and lose to the environment or settings.
        return fromFlag ?? (verbose ? "Trace" : null);
    }
}
