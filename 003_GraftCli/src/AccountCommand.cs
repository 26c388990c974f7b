/*
 * Holds the typed results and parsed options for the account subcommands. AccountRequest pairs a
 * required AccountAction with optional provider, server, token-from-stdin, device, client id and
 * account id settings, which default to null or false.
 */
using System.Text.Json.Serialization;
using Graft.Hosting.Accounts;

namespace Graft.Cli;

/// <summary>Typed <c>--json</c> envelope for <c>graft account list</c> and <c>get</c>.</summary>
internal sealed record AccountReport(
        int SchemaVersion,
        string Command,
        AccountDto Account)
{
}

/// <summary>Typed <c>--json</c> envelope for <c>graft account test</c>.</summary>
internal sealed record AccountTestReport(
        int SchemaVersion,
        string Command,
        string Id,
        bool Ok,
        string Login,
        string? DisplayName)
{
}

internal enum AccountAction
{
    List,
    Add,
    Get,
    Remove,
    Test
}

/// <summary>
/// Only Action must be given; nothing here checks that the other fields suit the chosen action.
/// </summary>
internal sealed record AccountRequest(
        AccountAction Action,
        HostingProviderKind? Provider = null,
        string? Server = null,
        bool TokenStdin = false,
        bool Device = false,
        string? ClientId = null,
        string? AccountId = null);
