namespace Graft.Application.Reports;

/// <summary>
/// One JSON record of the reflog report, describing a single reflog entry
/// with its index, its selector, the commit hash, the message and the date.
/// </summary>
public sealed record ReflogEntryDto(int Index, string Selector, string Hash, string Message, string Date);
