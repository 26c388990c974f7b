using System.Collections.Generic;

namespace Graft.Application.Reports;

/// <summary>
/// Structured result of <c>graft status</c>: the checked-out commit position
/// plus every changed path relative to HEAD. Detached mirrors
/// StatusSnapshot.IsDetached; Oid is empty on a fresh repository; Ahead/Behind
/// are null without a resolvable upstream.
/// </summary>
public sealed record StatusReport(
    int SchemaVersion,
    string Command,
    string Repository,
    string Branch,
    bool Detached,
    string Oid,
    string Upstream,
    int? Ahead,
    int? Behind,
    bool Clean,
    IReadOnlyList<StatusFileDto> Files)
{
}
