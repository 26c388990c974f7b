namespace Graft.Cli;
using Graft.Core.Merge;
using Graft.Core.Text;

/// <summary>
/// Parses the write commands — commit, branch create, switch, fetch, pull, push.
/// </summary>
internal static class WriteCommandParser
{
    /// <summary>The command names this parser handles; the dispatcher tries it only for them.</summary>
    internal static readonly IReadOnlySet<string> Commands =
        new HashSet<string>(["commit", "branch", "switch", "fetch", "pull", "push"], StringComparer.Ordinal);

    /// <summary>
    /// Whether these are arguments of a write command: the first argument that is neither an option
    /// nor the value of an option is one of its names.
    /// </summary>
    internal static bool Handles(IReadOnlyList<string> args)
    {
        // The loop looks for the first positional word, with no earlier option parsing. For
        // example, "graft --json commit" is handled here, and "graft --json status" is not.
        for (var i = 0; i < args.Count; i++)
        {
            var arg = args[i];
            if (Array.IndexOf(_valueOptions, arg) >= 0)
            {
                // When the option is the last argument, the increment ends the loop and the result
                // is false. The combined form --repo=x is not in the list and is skipped by the
                // check below as a single argument.
                i++; // skip the option argument: -m "text", even where it matches a name
                continue;
            }

            // A lone "-" is not an option here, so it counts as the command word and is not one of
            // the names.
            if (arg.StartsWith('-') && arg.Length > 1)
                continue; // option, maybe the switch without a value: the name is next
            return Commands.Contains(arg);
        }

        return false;
    }

    public static CliParseResult Parse(IReadOnlyList<string> args)
    {
        // The output switches are read before the scan, so a failure found earlier in the
        // arguments is still reported in the requested format. Only exact matches count.
        var json = args.Contains(CliOptions.Json);
        var pretty = args.Contains(CliOptions.Pretty);

        CliParseResult Fail(string message) => CliParseResult.Failure(message, json, pretty);

        var commandArgs = new List<string>();
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        var flags = new HashSet<string>(StringComparer.Ordinal);
        string? repository = null;
        var showHelp = false;

        var endReached = false;
        for (var i = 0; i < args.Count; i++)
        {
            var arg = args[i];
            // A lone "-", and everything after "--", are positional, even when they look like
            // options.
            if (endReached || arg.Length < 2 || arg[0] != '-')
            {
                commandArgs.Add(arg);
                continue;
            }

            if (arg == "--")
            {
                endReached = true;
                continue;
            }

            // The split is at the first '=', so a value may itself contain '='. For example,
            // --from=a=b gives --from with the value "a=b".
            var separator = arg.IndexOf('=', StringComparison.Ordinal);
            var name = separator < 0 ? arg : arg[..separator];
            var assigned = separator < 0 ? null : arg[(separator + 1)..];

            // The short forms are mapped to their long names, so -m together with --message counts
            // as a repeat in the TryAdd below.
            name = name switch
            {
                "-m" => CliOptions.Message,
                "-h" => CliOptions.Help,
                _ => name
            };

            switch (name)
            {
                case CliOptions.Json: // already seen
                case CliOptions.Pretty:
                case CliOptions.NoColor:
                case CliOptions.Verbose:
                    break;
                case CliOptions.Help:
                    showHelp = true;
                    break;
                case CliOptions.LogLevel:
                    // The level's value is only skipped here, so it is not read as a command word;
                    // it is not validated in this parser.
                    if (assigned is null) i++;
                    break;
                case CliOptions.Amend: // a switch: a value given with it is ignored
                    flags.Add(name);
                    break;
                case "--repo" or CliOptions.Message or CliOptions.From:
                    // The next argument is taken even when it starts with '-'. For example, -m
                    // --amend gives the message "--amend". An empty value given with "=" also
                    // fails.
                    var value = assigned; // a missing value reads as absence: the use below gives the error message
                    if (value is null && i + 1 < args.Count)
                        value = args[++i];
                    if (string.IsNullOrEmpty(value))
                        return Fail(Texts.Format("Cli.AccountCommandParser.1", name));

                    // --repo is simply assigned, so the last occurrence wins. The other options go
                    // through TryAdd, so a repeat is an error.
                    if (name == "--repo")
                        repository = value;
                    else if (!values.TryAdd(name, value))
                        return Fail(Texts.Format("Cli.ClientCommandParser.109",
                            name)); // the second occurrence: an explicit option never overrides another one

                    break;
                default:
                    return Fail(Texts.Format("Cli.AccountCommandParser.3", arg));
            }
        }

        // The error is reported as text, because --pretty alone does not ask for JSON.
        if (pretty && !json)
            return CliParseResult.Failure(Texts.Get("Cli.AccountCommandParser.4"), false, true);

        // Help takes precedence over every per-command check, but an unknown option met during the
        // scan has already failed.
        if (showHelp)
            return CliParseResult.Success(new CliCommand(CliCommandKind.Help, json, false, repository, null, null, null,
                pretty));

        // This needs at least one positional word; with none, commandArgs[0] throws.
        var rest = commandArgs.Skip(1).ToList();
        string? parseError;
        // Every word other than the first three reaches BuildSync and becomes the request's
        // command name as it is.
        var request = commandArgs[0] switch
        {
            "commit" => BuildCommit(rest, values, flags, out parseError),
            "branch" => BuildBranch(rest, values, flags, out parseError),
            "switch" => BuildSwitch(rest, values, flags, out parseError),
            var command => BuildSync(command, rest, values, flags, out parseError)
        };
        if (request is null)
            return Fail(parseError!);

        return CliParseResult.Success(new CliCommand(CliCommandKind.Write, json, false, repository, null, null, null,
            pretty, Write: request));
    }

    private static WriteCommandRequest? BuildCommit(List<string> rest, Dictionary<string, string> values,
        HashSet<string> flags, out string? error)
    {
        // Options are checked before positional arguments, so an unsupported option is reported
        // first.
        if (Fails("commit", values, flags, [CliOptions.Message], [CliOptions.Amend], out error))
            return null;
        if (rest.Count > 0)
        {
            error = Texts.Format("Cli.AccountCommandParser.7", rest[0]);
            return null;
        }

        // A message made only of whitespace is refused in the same way as a missing one.
        if (!values.TryGetValue(CliOptions.Message, out var message) || string.IsNullOrWhiteSpace(message))
        {
            error = Texts.Get("Cli.WriteCommandParser.193");
            return null;
        }

        error = null;
        return new WriteCommandRequest("commit") { Message = message, Amend = flags.Contains(CliOptions.Amend) };
    }

    private static WriteCommandRequest? BuildBranch(List<string> rest, Dictionary<string, string> values,
        HashSet<string> flags, out string? error)
    {
        // The message names "branch create", because that is the only branch action accepted.
        if (Fails("branch create", values, flags, [CliOptions.From], [], out error)) return null;
        if (rest.Count == 0 || rest[0] != "create")
        {
            error = Texts.Get("Cli.WriteCommandParser.194");
            return null;
        }

        if (rest.Count < 2)
        {
            error = Texts.Get("Cli.WriteCommandParser.195");
            return null;
        }

        // IsArgument refuses a leading '-', and also CR, LF and NUL anywhere in the name.
        if (!IsArgument(rest[1]))
        {
            error = Texts.Get("Cli.WriteCommandParser.197"); // a name looking like an option must not enter a branch name
            return null;
        }

        if (rest.Count > 2)
        {
            error = Texts.Format("Cli.AccountCommandParser.7", rest[2]);
            return null;
        }

        // When --from is absent, StartPoint stays null.
        if (values.TryGetValue(CliOptions.From, out var startPoint) && !IsArgument(startPoint))
        {
            error = Texts.Get("Cli.CommandLineParser.86");
            return null;
        }

        error = null;
        return new WriteCommandRequest("branch")
        {
            Action = "create", Name = rest[1], StartPoint = startPoint
        };
    }

    private static WriteCommandRequest? BuildSwitch(List<string> rest, Dictionary<string, string> values,
        HashSet<string> flags, out string? error)
    {
        if (Fails("switch", values, flags, [], [], out error)) return null;
        if (rest.Count == 0)
        {
            error = Texts.Get("Cli.WriteCommandParser.196");
            return null;
        }

        if (!IsArgument(rest[0]))
        {
            error =
                Texts.Get("Cli.WriteCommandParser.197"); // a branch name looking like an option is an error, never -c by accident
            return null;
        }

        if (rest.Count > 1)
        {
            error = Texts.Format("Cli.AccountCommandParser.7", rest[1]);
            return null;
        }

        error = null;
        return new WriteCommandRequest("switch") { Name = rest[0] };
    }

    private static WriteCommandRequest? BuildSync(string command, List<string> rest, Dictionary<string, string> values,
        HashSet<string> flags, out string? error)
    {
        if (Fails(command, values, flags, [], [], out error)) return null;
        if (rest.Count > 0)
        {
            error = Texts.Format("Cli.AccountCommandParser.7", rest[0]);
            return null;
        }

        error = null;
        return new WriteCommandRequest(command);
    }

    /// <summary>Reports an option the command does not take — before giving it a meaning.</summary>
    private static bool Fails(string command, Dictionary<string, string> values, HashSet<string> flags,
        string[] allowedValues, string[] allowedFlags, out string? error)
    {
        error = null;
        // Only the first offending option is reported, and value options are checked before flags.
        var unexpected = values.Keys.FirstOrDefault(k => Array.IndexOf(allowedValues, k) < 0)
                         ?? flags.FirstOrDefault(f => Array.IndexOf(allowedFlags, f) < 0);
        if (unexpected is null) return false;
        error = Texts.Format("Cli.FeatureCommandParser.144", unexpected, command);
        return true;
    }

    /// <summary>Whether the value may be a name, a revision or a path: not empty and not looking like an option.</summary>
    private static bool IsArgument(string value) =>
        value.Length > 0 && !value.StartsWith('-') && value.AsSpan().IndexOfAny(['\r', '\n', '\0']) < 0;

    /// <summary>
    /// The options that take a value, with it as the next argument: the scan for the command name must
    /// pass them in full, not only by the <c>--option=value</c> form, so that a value equal to a name —
    /// <c>graft -m "status" commit</c> — is not taken for the command.
    /// </summary>
    private static readonly string[] _valueOptions =
        ["--repo", CliOptions.LogLevel, "-m", CliOptions.Message, CliOptions.From];
}
