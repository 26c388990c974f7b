namespace Graft.Application.Reports;

/// <summary>
/// The snake_case JSON shape of every <c>graft bisect</c> subcommand.
/// </summary>
/// <param name="SchemaVersion">The report schema version (1).</param>
/// <param name="Command">Always <c>bisect</c>.</param>
/// <param name="Action">Which subcommand ran.</param>
/// <param name="Status">The operation status, by enum name.</param>
/// <param name="Message">The operation's human-readable message, when it produced one.</param>
/// <param name="State">The bisect state after the action.</param>
public sealed record BisectReport(
    int SchemaVersion,
    string Command,
    string Action,
    string Status,
    string? Message,
    BisectStateDto State);
