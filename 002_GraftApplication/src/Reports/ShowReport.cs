using System.Collections.Generic;

namespace Graft.Application.Reports;

/// <summary>
/// The <c>show</c> report: the parsed <see cref="CommitDto"/> and the files it changed.
/// </summary>
public sealed record ShowReport(
    int SchemaVersion,
    string Command,
    CommitDto Commit,
    IReadOnlyList<CommitFileDto> Files);
