using System.Collections.Generic;

namespace Graft.Application.Reports;

/// <summary>
/// The reflog report. <see cref="Ref"/> is the ref the reflog was read from,
/// <see cref="Entries"/> its entries and <see cref="HasMore"/> whether further
/// entries exist beyond those listed.
/// </summary>
public sealed record ReflogReport(
    int SchemaVersion,
    string Command,
    string Ref,
    IReadOnlyList<ReflogEntryDto> Entries,
    bool HasMore);
