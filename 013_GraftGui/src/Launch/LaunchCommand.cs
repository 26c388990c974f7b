namespace Graft.Gui.Launch;

/// <summary>
/// The graft-gui command line: with no arguments, the main window; <c>diff</c>, a window diffing one
/// file (see <see cref="LaunchMode.Diff"/> and <see cref="Usage"/>); <c>--new-instance</c> asks for
/// another copy of the main window beside a running one.
/// </summary>
public sealed record LaunchCommand
{
    /// <summary>The exit code of a command line that can't be acted on.</summary>
    public const int UsageExitCode = 2;

    /// <summary>The command line's help.</summary>
    public const string Usage = """
        graft-gui [--new-instance]        open the main window; a running one of the same exe and data
                                          folder is brought forward instead, unless --new-instance
                                          (or GRAFT_NEW_INSTANCE=1) asks for another copy
        graft-gui diff --repo <path> --file <path> [--base <rev>] [--head <rev>]
                                          open the diff window of one file

        diff options:
          --repo <path>   repository (any folder inside its work tree)
          --file <path>   file: relative to the repository root, or absolute inside it
          --base <rev>    older revision (default HEAD)
          --head <rev>    newer revision; without it the working copy is compared
                          (--base other than HEAD needs --head)

        common options:
          --log-level <level>   trace, debug, information, warning, error
          --verbose             same as --log-level trace
          -h, --help            print this text

        exit codes: 0 ok; 2 wrong arguments
        """;

    /// <summary>What the command line asks for.</summary>
    public required LaunchMode Mode { get; init; }

    /// <summary>The comparison of a <see cref="LaunchMode.Diff"/> command.</summary>
    public DiffLaunchRequest? Diff { get; init; }

    /// <summary>Whether another copy of the main window is asked for.</summary>
    public bool NewInstance { get; init; }

    /// <summary>Why the command line can't be acted on.</summary>
    public string? Error { get; init; }

    /// <summary>Parsed from the command line.</summary>
    /// <returns>The command; <c>Mode == Invalid</c> when the line can't be acted on.</returns>
    /// <exception cref="ArgumentNullException">Raised when <paramref name="args"/> is <see langword="null"/>.</exception>
    public static LaunchCommand Parse(IReadOnlyList<string> args)
    {
        ArgumentNullException.ThrowIfNull(args);
        string? command = null;
        var options = new Dictionary<string, string>(StringComparer.Ordinal);
        var newInstance = false;
        for (var i = 0; i < args.Count; i++)
        {
            var arg = args[i];
            // Help wins wherever it appears, even after an invalid option, because it returns
            // before the rest is checked.
            if (arg is "-h" or "--help" or "help" or "/?")
                return new() { Mode = LaunchMode.Help };
            // Only recognised here; the log level itself is applied elsewhere, so the parser just
            // skips it.
            if (arg == "--verbose")
                continue;
            if (arg == "--new-instance")
            {
                newInstance = true;
                continue;
            }
            // The first bare word is the command; a second one is rejected rather than taken as a
            // value.
            if (!arg.StartsWith("--", StringComparison.Ordinal))
            {
                if (command is not null)
                    return Invalid($"Unexpected argument '{arg}'.");
                command = arg;
                continue;
            }
            var name = arg;
            string? value = null;
            var equals = arg.IndexOf('=', StringComparison.Ordinal);
            // "--repo=path" and "--repo path" are both accepted; an "=" at position 0 is not
            // split.
            if (equals > 0)
            {
                name = arg[..equals];
                value = arg[(equals + 1)..];
            }
            if (name is not ("--repo" or "--file" or "--base" or "--head" or "--log-level"))
                return Invalid($"Unknown option '{name}'.");
            if (value is null)
            {
                if (i + 1 >= args.Count)
                    return Invalid($"Option '{name}' needs a value.");
                // The next argument is taken as the value whatever it looks like, so "--file
                // --head" makes "--head" the file.
                value = args[++i];
            }
            // --log-level is validated for a value but not stored, so it neither needs a command
            // nor counts as a diff option.
            if (name != "--log-level")
                options[name] = value;
        }
        // Options without a command are an error; a lone --new-instance still opens the main
        // window.
        if (command is null)
            return options.Count == 0 ? new() { Mode = LaunchMode.Main, NewInstance = newInstance } : Invalid("Options need a command (diff).");
        return command is "diff" ? ParseDiff(options) : Invalid($"Unknown command '{command}'.");
    }

    /// <summary>The <c>diff</c> command's options; a revision must have a value, and <c>--base</c> without <c>--head</c> must be <c>HEAD</c>.</summary>
    /// <param name="options">The options the command line carried.</param>
    /// <returns>The command; <see cref="LaunchMode.Invalid"/> when the options don't make a comparison.</returns>
    private static LaunchCommand ParseDiff(Dictionary<string, string> options)
    {
        if (!Has(options, "--repo"))
            return Invalid("diff needs --repo <path>.");
        if (!Has(options, "--file"))
            return Invalid("diff needs --file <path>.");
        // A revision given as empty or blank is rejected, instead of silently falling back to
        // HEAD.
        if (options.ContainsKey("--base") && !Has(options, "--base") || options.ContainsKey("--head") && !Has(options, "--head"))
            return Invalid("A revision must not be empty.");
        var @base = Has(options, "--base") ? options["--base"] : DiffLaunchRequest.DefaultBase;
        var head = Has(options, "--head") ? options["--head"] : null;
        // Compared ignoring case, so "--base head" without --head is accepted and is kept as
        // "head" in the request.
        if (head is null && !string.Equals(@base, DiffLaunchRequest.DefaultBase, StringComparison.OrdinalIgnoreCase))
            return Invalid("--base other than HEAD needs --head: only HEAD can be compared with the working copy.");
        return new() { Mode = LaunchMode.Diff, Diff = new(options["--repo"], options["--file"], @base, head) };
    }

    /// <summary>Whether the option was given with a non-blank value.</summary>
    private static bool Has(Dictionary<string, string> options, string name) => options.TryGetValue(name, out var value) && !string.IsNullOrWhiteSpace(value);

    /// <summary>What the parser hands a command line it can't act on: the usage and the cause are the caller's to print.</summary>
    private static LaunchCommand Invalid(string error) => new() { Mode = LaunchMode.Invalid, Error = error };
}
