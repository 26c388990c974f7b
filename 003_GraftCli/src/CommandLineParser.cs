/*
 * Turns the argument list into a CliParseResult: either a CliCommand describing one command and
 * its options, or a failure that carries a message from Texts and the caller's JSON and pretty
 * choices. Parse first offers the whole list to the account, git client, git feature and write
 * parsers, in that order. If none takes it, Parse reads options and positional words in one pass
 * and passes the collected values to Resolve. Resolve picks the command kind from the first
 * positional word and checks that command's arguments, handing merge and show to their own
 * helpers. No state survives between calls.
 */
using Graft.Core.Merge;
using Graft.Core.Text;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Graft.Cli;

internal static class CommandLineParser
{
    /// <summary>
    /// Parses the command-line arguments that follow the executable name, without mutating any
    /// shared state. Parsing and version compatibility are independent concerns: an unknown
    /// option reports a usage failure even outside a repository.
    /// </summary>
    public static CliParseResult Parse(IReadOnlyList<string> args)
    {
        ArgumentNullException.ThrowIfNull(args);

        // 'graft account' is a complete mini-CLI with its own options; route it wholesale.
        if (args.Count > 0 && args[0] == "account")
        {
            // The account parser receives the full list, including the 'account' word itself.
            return AccountCommandParser.Parse(args);
        }

        // Dispatch on the actual command word, not presence in args: flag values may take
        // any shape (a path equal to a command name, a '.', even a malformed option), and
        // routing on presence would swallow every generic failure into the git parser.
        var commandWord = GitClientCommandParser.FindCommand(args);
        // FindCommand may return null. Only a word in the git client's Commands set routes there;
        // any other list falls through to the checks below.
        if (commandWord != null && GitClientCommandParser.Commands.Contains(commandWord))
        {
            return GitClientCommandParser.Parse(args);
        }

        // The feature and write parsers are consulted only when the git client parser did not take
        // the list, and the write parser only after the feature parser declines.
        if (GitFeatureCommandParser.Handles(args))
        {
            return GitFeatureCommandParser.Parse(args);
        }

        if (WriteCommandParser.Handles(args))
        {
            return WriteCommandParser.Parse(args);
        }

        var json = false;
        var pretty = false;
        var all = false;
        var help = false;
        var version = false;
        var save = false;
        string? repository = null;
        string? file = null;
        string? baseRevision = null;
        string? from = null;
        string? to = null;
        // Every --take is kept in the order given, repeats included. Duplicates are rejected
        // later, and only for merge.
        var takes = new List<KeyValuePair<string, MergeSide>>();
        var positional = new List<string>();

        // Once '--' is seen, every later argument is positional, even one that starts with '-'.
        var optionsEnded = false;
        for (var i = 0; i < args.Count; i++)
        {
            var argument = args[i];
            // An empty string, a lone '-' or any word not starting with '-' is positional, for
            // example 'merge', 'a.txt' or '-'.
            if (optionsEnded || argument.Length < 2 || argument[0] != '-')
            {
                positional.Add(argument);
                continue;
            }

            if (argument == "--")
            {
                optionsEnded = true;
                continue;
            }

            // Only the first '=' separates the name from its value, so '--take=a.txt=ours' gives
            // the name '--take' and the inline value 'a.txt=ours'.
            var separator = argument.IndexOf('=', StringComparison.Ordinal);
            var name = separator < 0 ? argument : argument[..separator];
            var inline = separator < 0 ? null : argument[(separator + 1)..];

            switch (name)
            {
                // Accepted and ignored; neither sets anything in the parsed command.
                case "--no-color":
                    break;
                case "--verbose":
                    break;
                case "--json":
                    json = true;
                    break;
                case "--pretty":
                    pretty = true;
                    break;
                case "--all":
                    all = true;
                    break;
                case "--save":
                    save = true;
                    break;
                case "--help":
                case "-h":
                    help = true;
                    break;
                case "--version":
                    version = true;
                    break;
                case "--log-level":
                    // Accepted for compatibility; no part of the CLI honors a log level yet.
                    if (inline == null)
                    {
                        // Without an inline value, the next argument is skipped as the level. At
                        // the end of the list the increment simply ends the loop.
                        i++;
                    }

                    break;
                case "--repo":
                case "--file":
                case "--from":
                case "--base":
                case "--take":
                case "--to":
                    // An inline value wins. Otherwise the next argument is taken as it stands,
                    // even if it starts with '-', so '--file --json' sets file to '--json'.
                    var value = inline ?? (i + 1 < args.Count ? args[++i] : null);
                    // A missing trailing value and an empty inline value such as '--repo=' both
                    // fail here.
                    if (string.IsNullOrEmpty(value))
                    {
                        // Scanning the whole list catches a --json or --pretty that comes after
                        // the failing option and so has not been read yet.
                        return CliParseResult.Failure(
                            Texts.Format("Cli.AccountCommandParser.1", name),
                            json || args.Contains("--json"),
                            pretty || args.Contains("--pretty"));
                    }

                    if (name == "--take")
                    {
                        if (!TryParseTake(value, out var take))
                        {
                            return CliParseResult.Failure(
                                Texts.Format(
                                    "Cli.CommandLineParser.81", value),
                                json || args.Contains("--json"),
                                pretty || args.Contains("--pretty"));
                        }

                        // Each --take is appended, while a repeated --repo, --file, --from, --to
                        // or --base keeps only its last value.
                        takes.Add(take);
                    }
                    else if (name == "--repo")
                    {
                        repository = value;
                    }
                    else if (name == "--file")
                    {
                        file = value;
                    }
                    else if (name == "--from")
                    {
                        from = value;
                    }
                    else if (name == "--to")
                    {
                        to = value;
                    }
                    else
                    {
                        baseRevision = value;
                    }

                    break;
                // Any other name fails, including single-dash forms other than -h. A flag such as
                // '--json=x' still matches by its name, and its value is dropped.
                default:
                    return CliParseResult.Failure(
                        Texts.Format("Cli.AccountCommandParser.3", argument),
                        json || args.Contains("--json"),
                        pretty || args.Contains("--pretty"));
            }
        }

        // Checked after the loop, so '--pretty --json' passes in either order. '--pretty' alone
        // fails with jsonRequested false.
        if (pretty && !json)
        {
            return CliParseResult.Failure(Texts.Get("Cli.AccountCommandParser.4"), jsonRequested: false, prettyRequested: true);
        }

        return Resolve(
            positional, json, pretty, all, help, version, repository, file, baseRevision, from, to, takes, save);
    }

    /// <summary>
    /// Splits on the last '=', so the path itself may contain '='. For example, 'a=b.txt=Theirs'
    /// yields path 'a=b.txt' and side Theirs, because the side is matched case-insensitively. Any
    /// side other than ours, theirs or base fails.
    /// </summary>
    private static bool TryParseTake(string value, out KeyValuePair<string, MergeSide> take)
    {
        take = default;
        var separator = value.LastIndexOf('=');
        // No '=' (index -1) or an empty path such as '=ours' (index 0) fails.
        if (separator <= 0)
        {
            return false;
        }

        var side = value[(separator + 1)..].ToLowerInvariant() switch
        {
            "ours" => MergeSide.Ours,
            "theirs" => MergeSide.Theirs,
            "base" => MergeSide.Base,
            _ => (MergeSide?)null,
        };

        if (side is not { } validSide)
        {
            return false;
        }

        take = new(value[..separator], validSide);
        return true;
    }

    /// <summary>
    /// positional[0] is 'merge'. The target comes from --file or from one positional word, never
    /// both.
    /// </summary>
    private static CliParseResult ResolveMerge(
        List<string> positional,
        string? file,
        Func<string, CliParseResult> fail,
        bool json,
        bool all,
        string? repository,
        bool pretty,
        List<KeyValuePair<string, MergeSide>> takes,
        bool save)
    {
        // For example, 'merge a.txt --file b.txt' has two positional words and a file, so it
        // fails.
        if (file is not null && positional.Count > 1)
        {
            return fail(Texts.Get("Cli.CommandLineParser.82"));
        }

        // A third positional word is reported by name as extra.
        if (positional.Count > 2)
        {
            return fail(Texts.Format("Cli.AccountCommandParser.7", positional[2]));
        }

        var target = file ?? (positional.Count == 2 ? positional[1] : null);
        if (target is null)
        {
            return fail(Texts.Get("Cli.CommandLineParser.83"));
        }

        // Two --take entries for the same path fail; paths are compared ordinally, so case
        // matters. Entries for different paths are kept in the order given.
        var duplicate = takes.GroupBy(t => t.Key, StringComparer.Ordinal).FirstOrDefault(g => g.Count() > 1);
        if (duplicate is not null)
        {
            return fail(
                Texts.Format("Cli.CommandLineParser.84", duplicate.Key));
        }

        return CliParseResult.Success(new CliCommand(CliCommandKind.Merge, json, all, repository, target, null, null, pretty, Takes: takes, Save: save));
    }

    /// <summary>
    /// Expects 'show &lt;revision&gt; [path]'. The path is optional, so the resulting target may be
    /// null.
    /// </summary>
    private static CliParseResult ResolveShow(
        List<string> positional,
        string? file,
        Func<string, CliParseResult> fail,
        bool json,
        bool all,
        string? repository,
        bool pretty)
    {
        if (positional.Count < 2)
        {
            return fail(Texts.Get("Cli.CommandLineParser.85"));
        }

        var revision = positional[1];
        // Rejects a revision that starts with '-' or contains CR, LF or NUL, the same test later
        // applied to diff's --from and --to.
        if (revision.StartsWith('-') || revision.AsSpan().IndexOfAny('\r', '\n', '\0') >= 0)
        {
            return fail(Texts.Get("Cli.CommandLineParser.86"));
        }

        if (file is not null && positional.Count > 2)
        {
            return fail(Texts.Get("Cli.CommandLineParser.82"));
        }

        if (positional.Count > 3)
        {
            return fail(Texts.Format("Cli.AccountCommandParser.7", positional[3]));
        }

        // The check above makes --file and a third word exclusive, so at most one of them supplies
        // the target.
        var target = file ?? (positional.Count == 3 ? positional[2] : null);
        return CliParseResult.Success(new CliCommand(
            CliCommandKind.Show, json, all, repository, target, null, null, pretty, Revision: revision));
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure decides the message: help, missing
    /// command, unknown command, merge, misplaced take/save, then each command's own rules.
    /// </summary>
    private static CliParseResult Resolve(
        List<string> positional,
        bool json,
        bool pretty,
        bool all,
        bool help,
        bool version,
        string? repository,
        string? file,
        string? baseRevision,
        string? from,
        string? to,
        List<KeyValuePair<string, MergeSide>> takes,
        bool save)
    {
        // Captures whether the user asked for JSON error output.
        CliParseResult Fail(string message) => CliParseResult.Failure(message, json, pretty);

        // Help is returned before the command word is checked, so 'bogus --help' still yields
        // Help.
        if (help)
        {
            return CliParseResult.Success(new CliCommand(CliCommandKind.Help, json, all, repository, null, null, null, pretty));
        }

        // The --version flag only matters when there is no positional word; once a command word is
        // given, the flag is not consulted again.
        if (positional.Count == 0)
        {
            return version
                ? CliParseResult.Success(new CliCommand(CliCommandKind.Version, json, all, repository, null, null, null, pretty))
                : Fail(Texts.Get("Cli.CommandLineParser.87"));
        }

        var command = positional[0] switch
        {
            "status" => CliCommandKind.Status,
            "branches" => CliCommandKind.Branches,
            "locks" => CliCommandKind.Locks,
            "diff" => CliCommandKind.Diff,
            "conflicts" => CliCommandKind.Conflicts,
            "merge" => CliCommandKind.Merge,
            "show" => CliCommandKind.Show,
            "textconv" => CliCommandKind.Textconv,
            "difftool" => CliCommandKind.Difftool,
            "clone" => CliCommandKind.Clone,
            "git-instances" => CliCommandKind.GitInstances,
            "version" => CliCommandKind.Version,
            "help" => CliCommandKind.Help,
            _ => (CliCommandKind?)null,
        };

        // An unknown word fails, and the message includes that word.
        if (command is not { } validCommand)
        {
            return Fail(
                Texts.Format("Cli.CommandLineParser.88", positional[0]));
        }

        // Merge is resolved before the take/save check because it is the only command that accepts
        // --take and --save.
        if (validCommand == CliCommandKind.Merge)
        {
            return ResolveMerge(positional, file, Fail, json, all, repository, pretty, takes, save);
        }

        if (takes.Count > 0 || save)
        {
            return Fail(Texts.Get("Cli.CommandLineParser.89"));
        }

        if (validCommand == CliCommandKind.Show)
        {
            return ResolveShow(positional, file, Fail, json, all, repository, pretty);
        }

        if (validCommand == CliCommandKind.Textconv)
        {
            // A diff driver invocation: the filter's contract owns stdout, so the global
            // output switches are meaningless here.
            if (json)
            {
                // --pretty cannot reach this point without --json, so rejecting --json leaves both
                // output switches off, and both are passed as false.
                return Fail(Texts.Get("Cli.CommandLineParser.90"));
            }

            // Exactly one path source is needed. 'textconv a.txt' and 'textconv --file a.txt'
            // succeed. 'textconv' alone and 'textconv a.txt --file b.txt' fail, and a third word
            // is reported as extra.
            return positional.Count switch
            {
                > 2 =>
                    Fail(Texts.Format("Cli.AccountCommandParser.7", positional[2])),
                2 when file is not null =>
                    Fail(Texts.Get("Cli.CommandLineParser.82")),
                1 when file is null =>
                    Fail(Texts.Get("Cli.CommandLineParser.91")),
                _ => CliParseResult.Success(new CliCommand(
                    CliCommandKind.Textconv, false, all, repository, file ?? positional[1], null, null, false)),
            };
        }

        if (validCommand == CliCommandKind.Difftool)
        {
            // External diff driver invocation: paths then come straight from git, so only the
            // positional form exists.
            return positional.Count == 3
                ? CliParseResult.Success(new CliCommand(
                    CliCommandKind.Difftool, json, all, repository, positional[1], null, null, pretty, Other: positional[2]))
                : Fail(Texts.Get("Cli.CommandLineParser.92"));
        }

        if (validCommand == CliCommandKind.Clone)
        {
            // Needs 'clone <url> <directory>' with no --repo. A URL starting with '-' fails. The
            // directory becomes the target, and repository is left null.
            return positional.Count != 3 || repository is not null
                ? Fail(Texts.Get("Cli.CommandLineParser.93"))
                : positional[1].StartsWith('-')
                    ? Fail(Texts.Get("Cli.CommandLineParser.94"))
                    : CliParseResult.Success(new CliCommand(
                        CliCommandKind.Clone, json, all, null, positional[2], null, null, pretty, Url: positional[1]));
        }

        // The commands left here besides diff are status, branches, locks, conflicts,
        // git-instances, version and help. None takes a path, revision options or extra words.
        if (validCommand != CliCommandKind.Diff)
        {
            // Only the first offending option is named, tested in the order --all, --file, --base,
            // --from, --to.
            var unsupported = all ? "--all" : file is not null ? "--file" : baseRevision is not null ? "--base" : from is not null ? "--from" : to is not null ? "--to" : null;
            return unsupported is not null
                ? Fail(Texts.Format("Cli.FeatureCommandParser.144", unsupported, positional[0]))
                : positional.Count > 1
                    ? Fail(Texts.Format("Cli.AccountCommandParser.7", positional[1]))
                    : CliParseResult.Success(new CliCommand(validCommand, json, all, repository, null, null, null, pretty));
        }

        // From here the command is diff, and --to is only valid together with --from.
        if (to is not null && from is null)
        {
            return Fail(Texts.Get("Cli.CommandLineParser.95"));
        }

        // --from and --base cannot be combined.
        if (from is not null && baseRevision is not null)
        {
            return Fail(Texts.Get("Cli.CommandLineParser.96"));
        }

        // Diff revisions reach git argv later; a value shaped like an option or carrying an
        // embedded newline could be swallowed as a flag.
        if (new[] { from, to }.Any(r => r is not null && (r.StartsWith('-') || r.AsSpan().IndexOfAny('\r', '\n', '\0') >= 0)))
        {
            return Fail(Texts.Get("Cli.CommandLineParser.86"));
        }

        // --base accepts only the exact, case-sensitive 'HEAD'.
        if (baseRevision is not null && !string.Equals(baseRevision, "HEAD", StringComparison.Ordinal))
        {
            return Fail(Texts.Get("Cli.CommandLineParser.97"));
        }

        // As with merge, a path given both by --file and by a positional word fails.
        if (file is not null && positional.Count > 1)
        {
            return Fail(Texts.Get("Cli.CommandLineParser.82"));
        }

        if (positional.Count > 2)
        {
            return Fail(Texts.Format("Cli.AccountCommandParser.7", positional[2]));
        }

        // When --from is set, a missing --to defaults to 'HEAD', so 'diff --from main a.txt'
        // yields from 'main' and to 'HEAD'. Without --from, both stay null.
        var target = file ?? (positional.Count == 2 ? positional[1] : null);
        return target is null
            ? Fail(Texts.Get("Cli.CommandLineParser.98"))
            : CliParseResult.Success(new CliCommand(
                CliCommandKind.Diff, json, all, repository, target, from, from is null ? null : to ?? "HEAD", pretty));
    }
}
