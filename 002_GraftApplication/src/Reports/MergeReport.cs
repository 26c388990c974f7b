namespace Graft.Application.Reports;

/// <summary>Merge result report.</summary>
public sealed record MergeReport(
    int SchemaVersion,
    string Command,
    string Path,
    string Status,
    string? Kind,
    string? Message,
    string? Format,
    int AutoResolvedCount,
    int UnresolvedCount,
    IReadOnlyList<MergeChangeDto>? Changes,
    IReadOnlyList<MergeConflictDto>? Conflicts,
    bool Saved = false);
