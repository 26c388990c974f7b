using Graft.Core.Git.Submodules;

namespace Graft.Application.Reports;

/// <summary>
///     Stable JSON envelope for the <c>submodule</c> parent.
///     <c>Action</c> ∈ {<c>list</c>, <c>add</c>, <c>sync</c>, <c>update</c>}; the same envelope is
///     reused by every subcommand and the per-row shape matches <c>GitSubmoduleInfo</c>
///     so <c>submodule list</c>, <c>submodule add</c>'s post-add scan, and the per-row entries in
///     <c>submodule update</c> all share one schema.
/// </summary>
/// <param name="SchemaVersion">Always <c>1</c>, co-versioned with the existing latest-only schemas.</param>
/// <param name="Command">Always <c>"submodule"</c>.</param>
/// <param name="Action">One of <c>"list"</c>, <c>"add"</c>, <c>"sync"</c>, <c>"update"</c>.</param>
/// <param name="Submodules">Per-submodule rows, in the order of the source lookup.</param>
public sealed record SubmodulesReport(
    int SchemaVersion,
    string Command,
    string Action,
    IReadOnlyList<SubmoduleDto> Submodules
);

/// <summary>
///     Maps <c>Graft.Core.Git.Submodules.GitSubmoduleInfo</c> rows into the report envelope.
///     Pure / IO-free.
/// </summary>
public static class SubmodulesReportMapper
{
    /// <summary>Builds a list-shaped envelope (<c>SchemaVersion = 1</c>, <c>Action = "list"</c>) from a submodule lookup.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="submodules" /> is <c>null</c>.</exception>
    public static SubmodulesReport Map(IReadOnlyList<GitSubmoduleInfo> submodules)
    {
        // Rejects a null lookup up front; an empty list is allowed and yields a report with zero
        // rows.
        ArgumentNullException.ThrowIfNull(submodules);

        // Wire constants for the list envelope; add, sync and update callers must build their own
        // record with a different Action.
        const string command = "submodule";
        const string action = "list";

        var items = new List<SubmoduleDto>();
        // Select keeps the lookup's order, so rows appear in the same sequence as the source.
        // Status goes out as its enum name string rather than the numeric value.
        items.AddRange(submodules.Select(s => new SubmoduleDto(
            s.Path,
            s.Name,
            s.Url,
            s.Branch,
            s.Commit,
            EnumNames.Of(s.Status),
            s.Describe
        )));

        // Exposes the list through a read-only wrapper so consumers of the report cannot add or
        // remove rows.
        return new SubmodulesReport(ReportSchema.Version, command, action, items.AsReadOnly());
    }
}
