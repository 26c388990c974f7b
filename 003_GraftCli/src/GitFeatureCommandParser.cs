/*
 * Recognises and parses the Git-feature subcommands of the command line into a CliParseResult.
 * Handles scans past options to find the first bare word and reports whether it names one of these
 * commands. Parse splits the arguments into positional words, value options kept in command-line
 * order, and flags, then dispatches on the first positional word to a resolver. Each resolver uses
 * the shared Options bag to reject options its subcommand does not accept, check operand counts
 * and build a FeatureArguments payload. Every failure records whether --json and --pretty were
 * present.
 */
using Graft.Application.Reports;
using Graft.Core.Git.Staging;
using Graft.Core.Text;

namespace Graft.Cli;

/// <summary>The Git-feature <c>graft</c> commands: <c>hunks</c>, <c>stage</c>, <c>unstage</c>, <c>discard</c>,
/// <c>rebase</c>, <c>bisect</c>, <c>submodule</c>.</summary>
internal static class GitFeatureCommandParser
{
    /// <summary>
    /// The command names Handles accepts; Parse sends stage, unstage, discard and any other
    /// unmatched first word to ResolvePartial.
    /// </summary>
    private static readonly string[] _commands = ["hunks", "stage", "unstage", "discard", "rebase", "bisect", "submodule"];

    /// <summary>
    /// Options that take a value, written either as --name=value or with the value as the next
    /// argument.
    /// </summary>
    private static readonly string[] _valueOptions = ["--repo", "--hunk", "--lines", "--plan", "--onto"];

    /// <summary>
    /// Boolean options; repeats collapse into one entry of the flag set.
    /// </summary>
    private static readonly string[] _flagOptions = ["--staged", "--yes", "--autostash", "--init", "--recursive"];

    /// <summary>
    /// Returns true when the first non-option argument is in _commands. --repo and --log-level also
    /// skip the next argument, their value; other dash words are skipped alone, and a lone '-'
    /// counts as a word. So ['--repo', 'x', 'stage'] gives true and ['x'] gives false.
    /// </summary>
    public static bool Handles(IReadOnlyList<string> args)
    {
        for (int index = 0; index < args.Count; index++)
        {
            string argument = args[index];
            if (argument is "--repo" or "--log-level")
            {
                index++;
                continue;
            }

            if (argument.StartsWith('-') && argument.Length > 1)
            {
                continue;
            }

            return Array.IndexOf(_commands, argument) >= 0;
        }

        return false;
    }

    public static CliParseResult Parse(IReadOnlyList<string> args)
    {
        // Read up front so that every failure built through Fail carries the output format the
        // user asked for.
        bool json = args.Contains("--json");
        bool pretty = args.Contains("--pretty");
        CliParseResult Fail(string message) => CliParseResult.Failure(message, jsonRequested: json, prettyRequested: pretty);

        List<string> positional = new();
        List<KeyValuePair<string, string>> values = new();
        HashSet<string> flags = new(StringComparer.Ordinal);
        bool afterSeparator = false;
        for (int index = 0; index < args.Count; index++)
        {
            string argument = args[index];
            // After '--' everything is positional, as is any word not starting with '-' and a lone
            // '-'.
            if (afterSeparator || argument.Length < 2 || argument[0] != '-')
            {
                positional.Add(argument);
                continue;
            }

            if (argument == "--")
            {
                afterSeparator = true;
                continue;
            }

            // Only the first '=' splits, so an inline value may itself contain '='.
            int equals = argument.IndexOf('=', StringComparison.Ordinal);
            string name = equals < 0 ? argument : argument[..equals];
            string? inline = equals < 0 ? null : argument[(equals + 1)..];
            // Accepted and dropped here so they are not reported as unknown; --json and --pretty
            // were already read above.
            if (name is "--json" or "--pretty" or "--no-color" or "--verbose")
            {
                continue;
            }

            // --log-level is consumed without being kept; in the separate-argument form its value
            // is skipped too.
            if (name == "--log-level")
            {
                if (inline is null)
                {
                    index++;
                }

                continue;
            }

            if (Array.IndexOf(_flagOptions, name) >= 0)
            {
                flags.Add(name);
                continue;
            }

            // Any other dash option fails the whole parse, quoting the argument as written, inline
            // value included.
            if (Array.IndexOf(_valueOptions, name) < 0)
            {
                return Fail(Texts.Format("Cli.AccountCommandParser.3", argument));
            }

            // The next argument becomes the value even if it starts with '-', so in '--repo
            // --json' the value is '--json'. An empty inline value (--repo=) or a missing trailing
            // value fails below.
            string? value = inline ?? (index + 1 < args.Count ? args[++index] : null);
            if (string.IsNullOrEmpty(value))
            {
                return Fail(Texts.Format("Cli.AccountCommandParser.1", name));
            }

            values.Add(new KeyValuePair<string, string>(name, value!));
        }

        // --pretty is accepted only together with --json; this failure is marked as not requesting
        // JSON.
        if (pretty && !json)
        {
            return CliParseResult.Failure(Texts.Get("Cli.AccountCommandParser.4"), jsonRequested: false, prettyRequested: true);
        }

        Options bag = new(positional, values, flags, json, pretty, Fail);
        // Dispatch on the first positional word; stage, unstage and discard share ResolvePartial.
        return positional[0] switch
        {
            "hunks" => ResolveHunks(bag),
            "rebase" => ResolveRebase(bag),
            "bisect" => ResolveBisect(bag),
            "submodule" => ResolveSubmodule(bag),
            _ => ResolvePartial(bag),
        };
    }

    /// <summary>
    /// hunks accepts only --staged and --repo plus exactly one path, which becomes the command
    /// path. The ?? chain stops at the first rejection, so option errors win over operand-count
    /// errors.
    /// </summary>
    private static CliParseResult ResolveHunks(Options bag)
    {
        CliParseResult? rejected = bag.Check("hunks", ["--staged"], ["--repo"]) ?? bag.OnePath("hunks");
        return rejected ?? bag.Success(CliCommandKind.Hunks, bag.Positional[1], new FeatureArguments { Staged = bag.Flags.Contains("--staged") });
    }

    /// <summary>
    /// The second positional word is the action and the rest are operands; a missing or unknown
    /// action fails. Only update accepts --init, and list takes no operands, so 'submodule list x'
    /// fails naming x, while update and sync pass operands through.
    /// </summary>
    private static CliParseResult ResolveSubmodule(Options bag)
    {
        string? action = bag.Positional.Count > 1 ? bag.Positional[1] : null;
        List<string> operands = bag.Positional.Skip(2).ToList();
        CliParseResult? rejected = action switch
        {
            "list" => bag.Check("submodule list", ["--recursive"], ["--repo"]),
            "update" => bag.Check("submodule update", ["--init", "--recursive"], ["--repo"]),
            "sync" => bag.Check("submodule sync", ["--recursive"], ["--repo"]),
            _ => bag.Fail(Texts.Get("Cli.FeatureCommandParser.134")),
        };
        if (rejected is not null)
        {
            return rejected;
        }

        return action == "list" && operands.Count > 0
            ? bag.Fail(Texts.Format("Cli.AccountCommandParser.7", operands[0]))
            : bag.Success(CliCommandKind.Submodule, null, new FeatureArguments
            {
                Action = action,
                Operands = operands,
                Init = bag.Flags.Contains("--init"),
                Recursive = bag.Flags.Contains("--recursive"),
            });
    }

    private static CliParseResult ResolveBisect(Options bag)
    {
        string? action = bag.Positional.Count > 1 ? bag.Positional[1] : null;
        List<string> operands = bag.Positional.Skip(2).ToList();
        CliParseResult? rejected = action is "start" or "good" or "bad" or "skip" or "reset" or "status"
            ? bag.Check($"bisect {action}", [], ["--repo"])
            : bag.Fail(Texts.Get("Cli.FeatureCommandParser.135"));
        if (rejected is not null)
        {
            return rejected;
        }

        // start needs at least two operands; good, bad and skip take at most one, so 'bisect good
        // a b' fails naming b; reset and status take none and name the first extra.
        string? problem = action switch
        {
            "start" => operands.Count < 2 ? Texts.Get("Cli.FeatureCommandParser.136") : null,
            "good" or "bad" or "skip" => operands.Count > 1 ? Texts.Format("Cli.AccountCommandParser.7", operands[1]) : null,
            _ => operands.Count > 0 ? Texts.Format("Cli.AccountCommandParser.7", operands[0]) : null,
        };
        return problem is null
            ? bag.Success(CliCommandKind.Bisect, null, new FeatureArguments { Action = action, Operands = operands })
            : bag.Fail(problem);
    }

    /// <summary>
    /// Only plan takes --onto and only start takes --autostash and --plan; the other actions accept
    /// just --repo.
    /// </summary>
    private static CliParseResult ResolveRebase(Options bag)
    {
        string? action = bag.Positional.Count > 1 ? bag.Positional[1] : null;
        List<string> operands = bag.Positional.Skip(2).ToList();
        string[] noFlags = [];
        CliParseResult? rejected = action switch
        {
            "plan" => bag.Check("rebase plan", noFlags, ["--repo", "--onto"]),
            "start" => bag.Check("rebase start", ["--autostash"], ["--repo", "--plan"]),
            "continue" or "skip" or "abort" or "status" => bag.Check($"rebase {action}", noFlags, ["--repo"]),
            _ => bag.Fail(Texts.Get("Cli.FeatureCommandParser.137")),
        };
        if (rejected is not null)
        {
            return rejected;
        }

        // plan needs exactly one operand and every other action none. operands[keep] is the first
        // one too many: 'rebase plan main x' names x, 'rebase abort y' names y; plan with no
        // operand has its own message.
        int keep = action == "plan" ? 1 : 0;
        if (operands.Count != keep)
        {
            return bag.Fail(keep == 1 && operands.Count == 0 ? Texts.Get("Cli.FeatureCommandParser.138") : Texts.Format("Cli.AccountCommandParser.7", operands[keep]));
        }

        // The last --plan wins when repeated; Check has already rejected --plan for every action
        // except start, so elsewhere this is null.
        string? planFile = bag.Values.LastOrDefault(v => v.Key == "--plan").Value;
        if (action == "start" && planFile is null)
        {
            return bag.Fail(Texts.Get("Cli.FeatureCommandParser.139"));
        }

        return bag.Success(CliCommandKind.Rebase, null, new FeatureArguments
        {
            Action = action,
            Operands = operands,
            PlanFile = planFile,
            Onto = bag.Values.LastOrDefault(v => v.Key == "--onto").Value,
            Autostash = bag.Flags.Contains("--autostash"),
        });
    }

    /// <summary>
    /// Any command other than stage or unstage is treated as discard, and only discard accepts
    /// --yes.
    /// </summary>
    private static CliParseResult ResolvePartial(Options bag)
    {
        string command = bag.Positional[0];
        CliCommandKind kind = command switch
        {
            "stage" => CliCommandKind.Stage,
            "unstage" => CliCommandKind.Unstage,
            _ => CliCommandKind.Discard,
        };
        CliParseResult? rejected = bag.Check(command, kind == CliCommandKind.Discard ? ["--yes"] : [], ["--repo", "--hunk", "--lines"]);
        if (rejected is not null)
        {
            return rejected;
        }

        CliParseResult? arity = bag.OnePath(command);
        if (arity is not null)
        {
            return arity;
        }

        List<GitPatchSelection> selections = new();
        // Selections accumulate in command-line order across every --hunk and --lines; --repo
        // entries pass through. The first selector that fails to parse fails the command with its
        // error.
        foreach ((string option, string value) in bag.Values)
        {
            string? error = null;
            bool parsed = option switch
            {
                "--hunk" => PartialSelectionParser.TryParseHunks(value, selections, out error),
                "--lines" => PartialSelectionParser.TryParseLines(value, selections, out error),
                _ => true,
            };

            if (!parsed)
            {
                return bag.Fail(error!);
            }
        }

        // Neither --hunk nor --lines was given; the message names the action for this command
        // kind.
        if (selections.Count == 0)
        {
            string what = kind switch
            {
                CliCommandKind.Stage => Texts.Get("Cli.FeatureCommandParser.140"),
                CliCommandKind.Unstage => Texts.Get("Cli.FeatureCommandParser.141"),
                _ => Texts.Get("Cli.FeatureCommandParser.142"),
            };
            return bag.Fail(Texts.Format("Cli.FeatureCommandParser.143", what));
        }

        // Confirmed can only be true for discard, since Check rejects --yes for stage and unstage.
        return bag.Success(kind, bag.Positional[1], new FeatureArguments { Selections = selections, Confirmed = bag.Flags.Contains("--yes") });
    }

    /// <summary>The parse state one feature-command parser works on.</summary>
    private sealed class Options
    {
        private readonly bool json;

        private readonly bool pretty;

        /// <summary>
        /// The Fail closure from Parse, so failures keep the --json and --pretty state.
        /// </summary>
        private readonly Func<string, CliParseResult> fail;

        public Options(List<string> positional, List<KeyValuePair<string, string>> values, HashSet<string> flags, bool json, bool pretty, Func<string, CliParseResult> fail)
        {
            Positional = positional;
            Values = values;
            Flags = flags;
            this.json = json;
            this.pretty = pretty;
            this.fail = fail;
        }

        public List<string> Positional { get; }

        public List<KeyValuePair<string, string>> Values { get; }

        public HashSet<string> Flags { get; }

        public CliParseResult Fail(string message) => fail(message);

        /// <summary>
        /// Returns null when every flag and value option is allowed, otherwise a failure naming one
        /// offender and the command. Flags are checked first; value options are checked in
        /// command-line order, but flags come from a set, so which stray flag is named is not tied
        /// to input order.
        /// </summary>
        public CliParseResult? Check(string command, string[] allowedFlags, string[] allowedValues)
        {
            string? stray = Flags.FirstOrDefault(f => Array.IndexOf(allowedFlags, f) < 0);
            if (stray is not null)
            {
                return fail(Texts.Format("Cli.FeatureCommandParser.144", stray, command));
            }

            // The default pair has a null Key, so no stray value option yields null.
            string? strayValue = Values.FirstOrDefault(v => Array.IndexOf(allowedValues, v.Key) < 0).Key;
            return strayValue is null ? null : fail(Texts.Format("Cli.FeatureCommandParser.144", strayValue, command));
        }

        /// <summary>
        /// Requires exactly one operand after the command word: with none it fails naming the
        /// command; with more it names the first extra, Positional[2].
        /// </summary>
        public CliParseResult? OnePath(string command)
        {
            if (Positional.Count < 2)
            {
                return fail(Texts.Format("Cli.FeatureCommandParser.145", command, command));
            }

            return Positional.Count > 2 ? fail(Texts.Format("Cli.AccountCommandParser.7", Positional[2])) : null;
        }

        public CliParseResult Success(CliCommandKind kind, string? path, FeatureArguments feature)
        {
            // The last --repo given is the repository root, or null when none was passed.
            string? root = Values.LastOrDefault(v => v.Key == "--repo").Value;
            return CliParseResult.Success(new CliCommand(
                kind, json, false, root, path, null, null, pretty, null, null, null, false, null, null, null, feature, null));
        }
    }
}
