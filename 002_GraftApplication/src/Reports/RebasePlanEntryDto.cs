namespace Graft.Application.Reports;

/// <summary>
/// A single rebase plan entry, ready for JSON serialization.
/// </summary>
public sealed record RebasePlanEntryDto(
    string Commit,
    string Subject,
    string Action,
    string Message);
