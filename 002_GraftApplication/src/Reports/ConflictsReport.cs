namespace Graft.Application.Reports;

/// <summary>
/// Conflicts of one repository (<c>graft.conflicts/v1</c>), one <see cref="ConflictFileDto"/> per unmerged path.
/// </summary>
/// <param name="SchemaVersion">Schema version; currently 1.</param>
/// <param name="Command">Command discriminator; <c>"conflicts"</c> when built by <see cref="ConflictsReportMapper"/>.</param>
/// <param name="Repository">Root of the repository the conflicts were read from.</param>
/// <param name="HasConflicts">True when at least one conflicted file is listed.</param>
/// <param name="Files">The conflicted files, in the order they were read.</param>
public sealed record ConflictsReport(int SchemaVersion, string Command, string Repository, bool HasConflicts, IReadOnlyList<ConflictFileDto> Files);
