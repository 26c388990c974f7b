namespace Graft.Application.Reports;

/// <summary>A page of recent commits: a paginated list, not a single revision.</summary>
/// <remarks>
/// <para>
/// <see cref="NextSkip"/> is the cursor the next page should request; <see cref="HasMore"/> says
/// whether another page exists at all; together they let a caller page through history without
/// knowing its size.
/// </para>
/// </remarks>
public sealed record LogReport(
    int SchemaVersion,
    string Command,
    IReadOnlyList<CommitDto> Commits,
    bool HasMore,
    int NextSkip);
