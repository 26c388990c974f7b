namespace Graft.Cli;

/// <summary>
/// The stable, versioned shape of <c>graft account list --json</c> — what scripts parse.
/// </summary>
internal sealed record AccountListReport(
    int SchemaVersion,
    string Command,
    IReadOnlyList<AccountDto> Accounts);

/// <summary>
/// Login and DisplayName may be null; the other fields are always present in the JSON.
/// </summary>
internal sealed record AccountDto(
    string Id,
    string Provider,
    string Server,
    string? Login,
    string? DisplayName,
    string Auth,
    DateTimeOffset Created);
