namespace Graft.Application.Reports;

/// <summary>
/// Report for <c>graft clone</c>.
/// </summary>
public sealed record CloneReport(
    int SchemaVersion,
    string Command,
    string Path,
    bool LfsAvailable,
    long ElapsedMs);
