/*
 * Carries one parsed command line as an immutable record: its kind, shared output flags, and
 * optional per-command arguments, most defaulting to null or false.
 */
namespace Graft.Cli;

internal sealed record CliCommand(
    CliCommandKind Kind,
    bool Json,
    bool ShowAll,
    string? Repository,
    string? Path,
    string? From = null,
    string? To = null,
    bool Pretty = false,
    string? Revision = null,
    string? Other = null,
    IReadOnlyList<KeyValuePair<string, global::Graft.Core.Merge.MergeSide>>? Takes = null,
    bool Save = false,
    string? Url = null,
    AccountRequest? Account = null,
    GitClientRequest? Client = null,
    FeatureArguments? Feature = null,
    WriteCommandRequest? Write = null)
{
    /// <summary>
    /// The client's command wins, then the write request's command; otherwise the kind's enum name
    /// is lowercased.
    /// </summary>
    public string Name => Client?.Command ?? Write?.Command ?? Kind.ToString().ToLowerInvariant();
}
