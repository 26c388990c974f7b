namespace Graft.Application.Reports;

/// <summary>
/// A resolved commit projected for tool consumption.
/// </summary>
public sealed record CommitDto(
    string Hash,
    IReadOnlyList<string> Parents,
    string AuthorName,
    string AuthorEmail,
    string AuthorDate,
    string Subject,
    string Message);
