using System.Collections.Generic;

namespace Graft.Application.Reports;

/// <summary>
/// Structured result of <c>graft stash show</c>: one stash's payload and the
/// per-file detail under one of three lenses — asset semantics (default),
/// raw textual patch, or raw binary patch — discriminated by
/// <see cref="Action"/>. <see cref="Files"/> is empty when no payload is
/// stored under the ref.
/// </summary>
public sealed record StashShowReport(
    int SchemaVersion,
    string Command,
    string Action,
    StashDto Stash,
    IReadOnlyList<StashFileDto> Files)
{
}
