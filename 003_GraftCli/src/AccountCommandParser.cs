using Graft.Core.Text;
using Graft.Hosting.Accounts;

namespace Graft.Cli;

/// <summary>
/// Parses the <c>graft account list | add | remove | test</c> subcommands.
/// </summary>
/// <remarks>
/// Everything returned carries <see cref="CliCommandKind.Account"/>.
/// </remarks>
internal static class AccountCommandParser
{
    public static CliParseResult Parse(IReadOnlyList<string> args)
    {
        // Both flags are read up front so that Fail, which carries them, can report a parse error
        // in the requested shape.
        var json   = args.Contains("--json");
        var pretty = args.Contains("--pretty");

        string? provider = null;
        string? server   = null;
        string? clientId = null;
        var tokenStdin   = false;
        var device       = false;

        var positional = new List<string>();
        // Index 0 is the subcommand word itself, so scanning starts at 1.
        for (var i = 1; i < args.Count; i++)
        {
            var text = args[i];

            // A bare word or a lone "-" is positional — a host is, for instance.
            if (text.Length < 2 || text[0] != '-') { positional.Add(text); continue; }

            var equals = text.IndexOf('=', StringComparison.Ordinal);
            var name   = equals < 0 ? text : text[..equals];
            var inline = equals < 0 ? null : text[(equals + 1)..];

            // Output shape: a flag, never a subcommand, so wherever it appears it applies.
            if (name is "--json" or "--pretty" or "--no-color" or "--verbose" or "--log-level")
            {
                // With no "=value" the level is the next token, so it is skipped too; a trailing
                // "--log-level" with nothing after it just ends the loop.
                if (name == "--log-level" && inline is null) i++;   // --log-level debug — two tokens
                continue;
            }

            if (name == "--token-stdin") { tokenStdin = true; continue; }
            if (name == "--device")      { device     = true; continue; }

            if (name is "--server" or "--provider" or "--client-id")
            {
                // An inline value wins; otherwise the next token is consumed even if it starts
                // with "-", so "--server --device" takes "--device" as the server.
                var value = inline ?? (i + 1 < args.Count ? args[++i] : null);
                if (string.IsNullOrEmpty(value))
                {
                    return Fail(Texts.Format("Cli.AccountCommandParser.1", name));
                }

                if      (name == "--provider") provider = value;
                else if (name == "--server")   server   = value;
                else                           clientId = value;
                continue;
            }

            // The one flag this command refuses outright. A token on the command line lands in the
            // shell history and in "ps".
            if (name == "--token")
            {
                return Fail(Texts.Get("Cli.AccountCommandParser.2"));
            }

            return Fail(Texts.Format("Cli.AccountCommandParser.3", text));
        }

        // This failure passes json false and pretty true, so the message about --pretty needing
        // --json is itself not written as JSON.
        if (pretty && json is false)
        {
            return CliParseResult.Failure(Texts.Get("Cli.AccountCommandParser.4"), false, true);
        }

        if (positional.Count == 0)
        {
            return Fail(Texts.Get("Cli.AccountCommandParser.5"));
        }

        var action = positional[0] switch
        {
            "list"   => (AccountAction?)AccountAction.List,
            "add"    => AccountAction.Add,
            "remove" => AccountAction.Remove,
            "test"   => AccountAction.Test,
            _        => null,
        };

        if (action is null)
        {
            return Fail(Texts.Format("Cli.AccountCommandParser.6", positional[0]));
        }

        // Any add-only option given to list, remove or test is rejected rather than ignored.
        var addOnly = provider is not null || server is not null || clientId is not null
                  || tokenStdin || device;

        if (action == AccountAction.List)
        {
            if (positional.Count > 1)
            {
                return Fail(Texts.Format("Cli.AccountCommandParser.7", positional[1]));
            }

            if (addOnly)
            {
                return Fail(Texts.Get("Cli.AccountCommandParser.8"));
            }

            return Success(new AccountRequest(action.Value), json, pretty);
        }

        // remove and test both take exactly one thing to look up: an id, or a host.
        if (action is AccountAction.Remove or AccountAction.Test)
        {
            if (addOnly)
            {
                return Fail(Texts.Format("Cli.AccountCommandParser.9", positional[0]));
            }

            if (positional.Count == 2)
            {
                // One positional: an id and a host look alike from here, so the same single slot
                // serves both. Any other count stays an error below.
                return Success(new AccountRequest(action.Value, AccountId: positional[1]), json, pretty);
            }

            return Fail(Texts.Format("Cli.AccountCommandParser.10", positional[0]));
        }

        // Only add reaches this point; list, remove and test have all returned above.
        return ParseAdd(positional, provider, server, clientId, tokenStdin, device, json, pretty, Fail);

        // Local function, so every failure reports in the json/pretty shape seen on the command
        // line.
        CliParseResult Fail(string message) => CliParseResult.Failure(message, json, pretty);
    }

    private static CliParseResult ParseAdd(
        List<string> positional,
        string? provider, string? server, string? clientId, bool tokenStdin, bool device,
        bool json, bool pretty, Func<string, CliParseResult> fail)
    {
        if (positional.Count > 1)
        {
            return fail(Texts.Format("Cli.AccountCommandParser.7", positional[1]));
        }

        // The host alone cannot tell one provider from another, so --provider is required.
        if (provider is null || !Enum.TryParse<HostingProviderKind>(provider, ignoreCase: true, out var kind)
            || !Enum.IsDefined(kind))
        {
            return fail(Texts.Get("Cli.AccountCommandParser.11"));
        }

        // Exactly one token source is required: both flags or neither both fail.
        if (tokenStdin == device)
        {
            return fail(Texts.Get("Cli.AccountCommandParser.12"));
        }

        // --client-id is an OAuth knob; "--token-stdin --client-id x" would be meaningless, and
        // failing here beats silently ignoring an argument typed by mistake.
        if (clientId is not null && device is false)
        {
            return fail(Texts.Get("Cli.AccountCommandParser.13"));
        }

        return Success(
            new AccountRequest(AccountAction.Add, kind, server, tokenStdin, device, clientId),
            json, pretty);
    }

    private static CliParseResult Success(AccountRequest request, bool json, bool pretty) =>
        CliParseResult.Success(new CliCommand(
            CliCommandKind.Account,
            Json: json,
            ShowAll: false,
            Repository: null,
            Path: null,
            Pretty: pretty,
            Account: request));
}
