/*
 * Turns the argument list for eight Git-client subcommands into a `GitClientRequest` wrapped in a
 * `CliParseResult`. `FindCommand` picks out the subcommand word, and `Parse` walks the arguments
 * once, sorting them into positional words, known flags, value options and, for `log`, words after
 * a bare `--`. `Build` then rejects repeated options, dash-led or line-breaking revisions and
 * out-of-range numbers before handing off to a per-command builder. Each builder checks the action
 * word and how many arguments it has. A failure anywhere comes back as a message that carries the
 * `--json`/`--pretty` choice.
 */
using System.Globalization;
using Graft.Core.Text;

namespace Graft.Cli;

/// <summary>Parses the read-only and write Git-client commands: stash, tag, cherry-pick, revert, reflog, undo, blame, log.</summary>
internal static class GitClientCommandParser
{
    /// <summary>
    /// Subcommand names this parser handles, matched case-sensitively; they are also the keys of
    /// `_valueOptions` and `_flags`.
    /// </summary>
    internal static readonly IReadOnlySet<string> Commands = new HashSet<string>(
        ["stash", "tag", "cherry-pick", "revert", "reflog", "undo", "blame", "log"], StringComparer.Ordinal);

    /// <summary>
    /// Upper bound for `--limit` (and its `log` alias `--max`) checked in `Build`; the lower bound
    /// is 1 and the default is 50.
    /// </summary>
    private const int MaxLimit = 500;

    /// <summary>
    /// The first word after `stash` must be one of these, or `BuildStash` rejects the command.
    /// </summary>
    private static readonly string[] _stashActions = ["list", "show", "push", "apply", "pop", "drop"];
    private static readonly string[] _tagActions = ["list", "create", "delete", "push"];

    /// <summary>Per-command options that take a value.</summary>
    private static readonly Dictionary<string, string[]> _valueOptions = new(StringComparer.Ordinal)
    {
        ["stash"] = ["--message"],
        ["tag"] = ["--message", "--remote"],
        ["cherry-pick"] = ["--mainline"],
        ["revert"] = ["--mainline"],
        ["reflog"] = ["--branch", "--limit", "--skip"],
        ["undo"] = ["--mode"],
        ["blame"] = ["--rev"],
        ["log"] = ["--author", "--grep", "--since", "--until", "--path", "--rev", "--branch", "--limit", "--max", "--skip"],
    };

    /// <summary>
    /// Options that take no value, per command; an option missing here and from `_valueOptions`
    /// fails the parse, so `--yes` is rejected under `log`.
    /// </summary>
    private static readonly Dictionary<string, string[]> _flags = new(StringComparer.Ordinal)
    {
        ["stash"] = ["--include-untracked", "--yes"],
        ["tag"] = ["--all", "--yes"],
        ["cherry-pick"] = ["--continue", "--abort"],
        ["revert"] = ["--continue", "--abort"],
        ["reflog"] = [],
        ["undo"] = ["--yes"],
        ["blame"] = [],
        ["log"] = ["--follow"],
    };

    /// <summary>Returns the first non-option argument (or the one after a bare `--`), skipping the values of the global value options.</summary>
    internal static string? FindCommand(IReadOnlyList<string> args)
    {
        // Same rules as the main walk in `Parse`, but it only needs to find the first word that is
        // not an option.
        for (var index = 0; index < args.Count; index++)
        {
            var arg = args[index];
            // A bare `--` makes the next argument the command, or null if nothing follows.
            if (arg == "--")
                return index + 1 < args.Count ? args[index + 1] : null;
            // A lone `-` is shorter than two characters, so it counts as a word and can be
            // returned as the command.
            if (arg.Length >= 2 && arg[0] == '-')
            {
                switch (arg)
                {
                    // These global options take a separate value, which is skipped so it is not
                    // read as the command: for `--repo x log`, "log" is returned. The `--repo=x`
                    // form is one argument and needs no skip.
                    case "--repo" or "--file" or "--base" or "--from" or "--take" or "--log-level" or "--to":
                        if (index + 1 < args.Count)
                            index++;
                        break;
                }
                continue;
            }
            return arg;
        }
        return null;
    }

    public static CliParseResult Parse(IReadOnlyList<string> args)
    {
        // Detected by exact match before the walk so that every `Fail` below reports in the
        // requested format.
        var json = args.Contains("--json");
        var pretty = args.Contains("--pretty");

        CliParseResult Fail(string message) => CliParseResult.Failure(message, json, pretty);

        var values = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        var flags = new HashSet<string>(StringComparer.Ordinal);
        var positional = new List<string>();
        var afterDash = new List<string>();
        var commandSeen = false;
        string? repo = null;
        var help = false;
        var afterDoubleDash = false; // bare `--` ends option parsing; inside `log`, everything after is a path filter

        var command = FindCommand(args)!; // Parse() is only invoked once the commandline parser has identified a known subcommand
        // Indexing throws if the command is not one of the eight keys.
        var valueOptions = _valueOptions[command];
        var knownFlags = _flags[command];

        for (var index = 0; index < args.Count; index++)
        {
            var arg = args[index];
            // Words, a lone `-`, and everything after a bare `--` go to the positional list, so
            // `stash push -- -odd` keeps "-odd" as a path for `BuildStash` to judge.
            if (afterDoubleDash || arg.Length < 2 || arg[0] != '-')
            {
                // Only `log` diverts post-`--` words into `afterDash`, and only once the
                // subcommand word has been seen; a `--` before it still lets the next word become
                // the command.
                if (afterDoubleDash && commandSeen && command == "log")
                    afterDash.Add(arg);
                else
                {
                    positional.Add(arg);
                    commandSeen = true;
                }
                continue;
            }
            if (arg == "--")
            {
                afterDoubleDash = true;
                continue;
            }

            // `--limit=5` splits into option "--limit" and inline "5"; `--message=` gives an empty
            // inline value, which is rejected below.
            var equals = arg.IndexOf('=', StringComparison.Ordinal);
            var option = equals < 0 ? arg : arg[..equals];
            string? inline = equals < 0 ? null : arg[(equals + 1)..];
            // Short aliases are mapped before anything else, so `-m=text` works like
            // `--message=text`.
            option = option switch { "-m" => "--message", "-u" => "--include-untracked", "-h" => "--help", _ => option };

            // Inside `log`, `--max` is an alias for `--limit` and `--branch` for `--rev`. Aliases are resolved
            // once, here, so the rest of this walk — and `Build` further down — only see the canonical name.
            if (command == "log")
                option = option switch { "--max" => "--limit", "--branch" => "--rev", _ => option };

            switch (option)
            {
                // Accepted for every command and ignored here; `--json` and `--pretty` were
                // already read above.
                case "--json":
                case "--pretty":
                case "--no-color":
                case "--verbose":
                    continue;
                case "--help":
                    help = true;
                    continue;
                case "--log-level":
                    // If `--log-level` is the last argument, the index moves past the end and the
                    // loop simply stops.
                    if (inline == null)
                        index++; // skip its value
                    continue;
                default:
                    // A flag counts only when listed for this command; with an inline part such as
                    // `--yes=1`, the part is ignored.
                    if (Array.IndexOf(knownFlags, option) >= 0)
                    {
                        flags.Add(option);
                        continue;
                    }
                    break;
            }

            // `--repo` is accepted under every command; any other option must be a value option of
            // this command, otherwise the error names the command and the raw argument.
            if (option != "--repo" && Array.IndexOf(valueOptions, option) < 0)
                return Fail(Texts.Format("Cli.ClientCommandParser.108", command, arg));

            var value = inline;
            if (value is null)
                value = ++index < args.Count ? args[index] : null;

            // A missing value (option last) and an empty value both fail here.
            if (string.IsNullOrEmpty(value))
                return Fail(Texts.Format("Cli.AccountCommandParser.1", option));

            // Repeated `--repo` simply overwrites, while other values accumulate so `Build` can
            // detect repeats.
            if (option == "--repo")
                repo = value;
            else
            {
                if (!values.TryGetValue(option, out var list))
                    values[option] = list = new List<string>();
                list.Add(value);
            }
        }

        // Checked after the walk, so an unknown option or missing value is reported first.
        if (pretty && !json)
            return CliParseResult.Failure(Texts.Get("Cli.AccountCommandParser.4"), false, true);

        // Help wins over every `Build` error, but not over errors found during the walk.
        if (help)
            return CliParseResult.Success(new CliCommand(CliCommandKind.Help, json, false, repo, null, null, null, pretty));

        // The first positional is taken to be the subcommand that `FindCommand` returned.
        positional.RemoveAt(0); // the subcommand, as already identified above

        var request = Build(command, positional, values, flags, afterDash, out var error);
        return request is not null
            ? CliParseResult.Success(new CliCommand(CliCommandKind.GitClient, json, false, repo, null, null, null, pretty, Client: request))
            : Fail(error!);
    }

    // ---- Builders ----

    private static GitClientRequest? Build(string command, List<string> positional, Dictionary<string, List<string>> values, HashSet<string> flags, List<string> afterDash, out string? error)
    {
        // Returns the last value given, or null when the option is absent.
        string? Get(string option) => values.TryGetValue(option, out var took) ? took[took.Count - 1] : null; // last one wins

        error = null;

        // Only `log` accepts `--path`, and repeating it adds path filters; any other repeat is
        // reported by the first offending option in dictionary order.
        var repeated = values.FirstOrDefault(v => v.Value.Count > 1 && v.Key != "--path"); // `--path` legitimately repeats on `log`
        if (repeated.Key is not null)
        {
            error = Texts.Format("Cli.ClientCommandParser.109", repeated.Key);
            return null;
        }

        // Revisions, branches and the commit named by cherry-pick/revert must not start with a dash
        // or carry a line break or NUL.
        foreach (var revision in new[] { Get("--rev"), Get("--branch") }
                     .Concat(positional.Where(_ => command is "cherry-pick" or "revert")))
        {
            // Absent options yield null and are skipped. Under `log`, `--branch` was already
            // renamed to `--rev`, so `--branch` only reaches this check from `reflog`.
            if (revision is null)
                continue;
            if (revision.StartsWith('-') || revision.AsSpan().IndexOfAny('\r', '\n', '\0') >= 0)
            {
                error = Texts.Get("Cli.CommandLineParser.86");
                return null;
            }
        }

        string? numberError = null;

        // Missing means the fallback and success. `NumberStyles.None` rejects signs, spaces and
        // separators, so "-1", " 5" and "+3" fail like out-of-range values, and an `int.MaxValue`
        // bound is shown as a text rather than a number.
        bool Number(string option, int min, int max, int? fallback, out int? result)
        {
            result = fallback;
            var raw = Get(option);
            if (raw is null)
                return true;
            if (int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) && parsed >= min && parsed <= max)
            {
                result = parsed;
                return true;
            }
            numberError = Texts.Format("Cli.ClientCommandParser.112", option, min,
                max == int.MaxValue ? Texts.Get("Cli.Client.Maximum") : max.ToString(CultureInfo.InvariantCulture), raw);
            return false;
        }

        // The checks short-circuit, so only the first bad number is reported: `--limit 501` fails
        // against `MaxLimit`. Limit and skip get their defaults even for commands that ignore
        // them.
        if (!Number("--limit", 1, MaxLimit, 50, out var limit) || !Number("--skip", 0, int.MaxValue, 0, out var skip) || !Number("--mainline", 1, int.MaxValue, null, out var mainline))
        {
            error = numberError;
            return null;
        }

        // Builds a fresh request on each call, with no action yet; builders copy only the fields
        // that apply to them.
        GitClientRequest Base() => new(command, null)
        {
            Limit = limit ?? 50,
            Skip = skip ?? 0,
            Mainline = mainline,
            Message = Get("--message"),
            Yes = flags.Contains("--yes"),
        };

        switch (command)
        {
            case "stash":
                return BuildStash(Base(), positional, flags, out error);
            case "tag":
                return BuildTag(Base(), positional, Get("--remote"), flags, out error);
            case "cherry-pick" or "revert":
                return BuildReplay(Base(), positional, flags, out error);
            case "reflog":
                // `reflog` takes no positional words; the first extra word is named in the error.
                return positional.Count == 0
                    ? Base() with { Branch = Get("--branch") }
                    : Reject(Texts.Format("Cli.AccountCommandParser.7", positional[0]), out error);
            case "undo":
                if (positional.Count > 0)
                    return Reject(Texts.Format("Cli.AccountCommandParser.7", positional[0]), out error);
                {
                    // Matched case-insensitively and stored lowercase, so `--mode Soft` becomes
                    // "soft"; an absent mode stays null.
                    var mode = Get("--mode")?.ToLowerInvariant();
                    return mode is null or "keep" or "soft" or "mixed"
                        ? Base() with { Mode = mode }
                        : Reject(Texts.Get("Cli.ClientCommandParser.110"), out error);
                }
            case "blame":
                // Exactly one file path is required; `--rev` is optional.
                return positional.Count == 1
                    ? Base() with { Paths = [positional[0]], Revision = Get("--rev") }
                    : Reject(Texts.Get("Cli.ClientCommandParser.111"), out error);
            default:
                // Every other name has been handled, so only `log` reaches here.
                return BuildLog(Base(), positional, values, flags, afterDash, out error);
        }
    }

    /// <summary>
    /// Sets the error and returns null in one expression, so builders can use it inside a
    /// conditional.
    /// </summary>
    private static GitClientRequest? Reject(string message, out string? error)
    {
        error = message;
        return null;
    }

    private static GitClientRequest? BuildStash(GitClientRequest request, List<string> positional, HashSet<string> flags, out string? error)
    {
        if (positional.Count == 0 || Array.IndexOf(_stashActions, positional[0]) < 0)
            return Reject(Texts.Get("Cli.ClientCommandParser.113"), out error);
        var action = positional[0];
        var rest = positional.Skip(1).ToList();
        // `Skip` and `Mainline` from the base request are not carried over.
        var result = new GitClientRequest("stash", action) { Limit = request.Limit, Message = request.Message, Yes = request.Yes, IncludeUntracked = flags.Contains("--include-untracked") };

        // A message and untracked files belong only to `push`, and `--yes` only to `drop`.
        if (action != "push" && (request.Message is not null || result.IncludeUntracked))
            return Reject(Texts.Get("Cli.ClientCommandParser.114"), out error);
        if (action != "drop" && request.Yes)
            return Reject(Texts.Get("Cli.ClientCommandParser.115"), out error);

        error = null;
        switch (action)
        {
            case "list":
                return rest.Count == 0 ? result : Reject(Texts.Format("Cli.AccountCommandParser.7", rest[0]), out error);
            case "push":
                // Paths may be neither empty nor start with a dash.
                return rest.Any(p => p.StartsWith('-') || p.Length == 0)
                    ? Reject(Texts.Get("Cli.ClientCommandParser.116"), out error)
                    : result with { Paths = rest, Message = request.Message ?? "graft: stash" };
            case "show":
                // `show` needs an index and accepts at most one path after it: `show 2 a.txt`
                // gives index 2 and paths ["a.txt"].
                if (rest.Count > 2 || rest.Count == 0 || !int.TryParse(rest[0], NumberStyles.None, CultureInfo.InvariantCulture, out var index))
                    return Reject(Texts.Get("Cli.ClientCommandParser.117"), out error);
                return result with { Index = index, Paths = rest.Skip(1).ToList() };
            default: // apply, pop, drop
                // Apply, pop and drop take an optional index that defaults to 0; `int.Parse`
                // re-reads text that already passed `TryParse` above.
                return rest.Count > 1 || (rest.Count == 1 && !int.TryParse(rest[0], NumberStyles.None, CultureInfo.InvariantCulture, out _))
                    ? Reject(Texts.Format("Cli.ClientCommandParser.118", action), out error)
                    : result with { Index = rest.Count == 1 ? int.Parse(rest[0], CultureInfo.InvariantCulture) : 0 };
        }
    }

    private static GitClientRequest? BuildTag(GitClientRequest request, List<string> positional, string? remote, HashSet<string> flags, out string? error)
    {
        if (positional.Count == 0 || Array.IndexOf(_tagActions, positional[0]) < 0)
            return Reject(Texts.Get("Cli.ClientCommandParser.119"), out error);
        var action = positional[0];
        var rest = positional.Skip(1).ToList();
        var all = flags.Contains("--all");
        // Built fresh from the base request's message and `--yes`, plus the remote and `--all`
        // that only this command reads.
        var result = new GitClientRequest("tag", action) { Message = request.Message, Remote = remote, Yes = request.Yes, All = all };

        // `&&` binds tighter than `||`: the command fails if a message is given to anything but
        // create, or if a remote or `--all` is given to anything but push.
        if (action != "create" && request.Message is not null || action != "push" && (remote is not null || all))
            return Reject(Texts.Get("Cli.ClientCommandParser.120"), out error);
        if (action != "delete" && request.Yes)
            return Reject(Texts.Get("Cli.ClientCommandParser.121"), out error);

        error = null;
        switch (action)
        {
            case "list":
                return rest.Count == 0 ? result : Reject(Texts.Format("Cli.AccountCommandParser.7", rest[0]), out error);
            case "create":
                // A name is required, optionally followed by a revision, and the name must not
                // start with a dash.
                return rest.Count is 1 or 2 && !rest[0].StartsWith('-')
                    ? result with { Name = rest[0], Revision = rest.Count == 2 ? rest[1] : null }
                    : Reject(Texts.Get("Cli.ClientCommandParser.122"), out error);
            case "delete":
                // Delete takes exactly one tag name.
                return rest.Count == 1 ? result with { Name = rest[0] } : Reject(Texts.Get("Cli.ClientCommandParser.123"), out error);
            default: // push
                // Either `--all` or exactly one tag name.
                return all == (rest.Count == 0) && rest.Count <= 1
                    ? result with { Name = rest.Count == 1 ? rest[0] : null }
                    : Reject(Texts.Get("Cli.ClientCommandParser.124"), out error);
        }
    }

    private static GitClientRequest? BuildReplay(GitClientRequest request, List<string> positional, HashSet<string> flags, out string? error)
    {
        var @continue = flags.Contains("--continue");
        var abort = flags.Contains("--abort");
        // The request is rebuilt with only the replay fields; message and `--yes` are not carried.
        var result = new GitClientRequest(request.Command, null) { Continue = @continue, Abort = abort, Mainline = request.Mainline };

        error = null;
        // `--continue` and `--abort` exclude each other and take no commit and no `--mainline`;
        // otherwise exactly one commit is required.
        if (@continue && abort)
            return Reject(Texts.Get("Cli.ClientCommandParser.125"), out error);
        if (@continue || abort)
            return positional.Count == 0 && request.Mainline is null
                ? result
                : Reject(Texts.Get("Cli.ClientCommandParser.126"), out error);
        return positional.Count == 1
            ? result with { Revision = positional[0] }
            : Reject(Texts.Format("Cli.ClientCommandParser.127", request.Command, request.Command), out error);
    }

    private static GitClientRequest? BuildLog(GitClientRequest request, List<string> positional, Dictionary<string, List<string>> values, HashSet<string> flags, List<string> afterDash, out string? error)
    {
        // Same last-one-wins lookup as in `Build`.
        string? Get(string option) => values.TryGetValue(option, out var took) ? took[took.Count - 1] : null;

        // Accepts anything `DateTimeOffset.TryParse` does; a missing option is fine, a malformed one is not.
        bool Date(string option, out DateTimeOffset? date)
        {
            date = null;
            var raw = Get(option);
            if (raw is null)
                return true;
            // `AssumeLocal` reads a date with no offset as local time.
            if (DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsed))
            {
                date = parsed;
                return true;
            }
            return false;
        }

        error = null;
        // `log` takes no positional words; paths come through `--path` or after `--`.
        if (positional.Count > 0)
            return Reject(Texts.Format("Cli.AccountCommandParser.7", positional[0]), out error);

        // Copied so that adding the post-`--` words does not change the list stored in `values`.
        var paths = values.TryGetValue("--path", out var took) ? new List<string>(took) : [];
        // Only `--path` values are checked for a leading dash; words after `--` are exempt.
        if (paths.Any(p => p.StartsWith('-')))
            return Reject(Texts.Get("Cli.ClientCommandParser.128"), out error);
        // After a bare `--`, everything left is a path filter — this is Git's own way of spelling a path
        // that happens to start with a dash.
        paths.AddRange(afterDash);

        var follow = flags.Contains("--follow");
        // `--follow` needs exactly one path, counting both `--path` and post-`--` words.
        if (follow && paths.Count != 1)
            return Reject(Texts.Get("Cli.ClientCommandParser.129"), out error);

        // `--until` is only parsed if `--since` succeeded, and the error quotes the raw value that
        // failed, which must exist since `Date` fails only on a present value.
        var sinceValid = Date("--since", out var since);
        if (!sinceValid || !Date("--until", out var until))
        {
            error = Texts.Format("Cli.ClientCommandParser.130", Get(sinceValid ? "--until" : "--since")!);
            return null;
        }

        // No `Branch` is set here, because `--branch` was renamed to `--rev` during the walk for
        // `log`.
        return new GitClientRequest("log", null)
        {
            Limit = request.Limit,
            Skip = request.Skip,
            Author = Get("--author"),
            Grep = Get("--grep"),
            Since = since,
            Until = until,
            Paths = paths,
            Follow = follow,
            Revision = Get("--rev"),
        };
    }
}
