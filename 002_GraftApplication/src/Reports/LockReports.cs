/*
 * Builds the JSON report for the locks command from a core lock listing, turning the status into
 * its wire name and copying each lock into a LockDto with its date formatted by the show-report
 * mapper.
 */
namespace Graft.Application.Reports;

/// <summary>The <c>--report=json</c> document for <c>graft locks</c>.</summary>
public sealed record LocksReport(
    int SchemaVersion,
    string Command,
    string Status,
    bool OwnershipKnown,
    IReadOnlyList<LockDto> Locks);

/// <summary>Lock listing → <see cref="LocksReport"/>. JSON carries wire values via <see cref="EnumNames"/>.</summary>
public static class LocksReportMapper
{
    public static LocksReport Map(Graft.Core.Git.LockListResult result)
    {
        // A null listing throws here, before any field is read.
        ArgumentNullException.ThrowIfNull(result);
        // A lock with no date keeps LockedAt null; ToList fixes the lock list at mapping time.
        return new LocksReport(
            SchemaVersion: ReportSchema.Version,
            Command: "locks",
            Status: EnumNames.Of(result.Status),
            OwnershipKnown: result.OwnershipKnown,
            Locks: result.Locks
                .Select(l => new LockDto(
                    l.Id,
                    l.Path,
                    l.Owner,
                    l.LockedAt is { } at ? ShowReportMapper.FormatDate(at) : null,
                    l.IsMine))
                .ToList());
    }
}
