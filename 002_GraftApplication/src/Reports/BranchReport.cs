namespace Graft.Application.Reports;

/// <summary>
/// Report for <c>graft branch create|delete</c>.
/// </summary>
public sealed record BranchReport(
    int SchemaVersion,
    string Command,
    string Action,
    string Name,
    string? StartPoint,
    string Status,
    string? Message);
