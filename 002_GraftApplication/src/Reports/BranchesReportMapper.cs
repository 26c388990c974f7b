using Graft.Core.Git;

namespace Graft.Application.Reports;

/// <summary>
/// Projects a read-only <see cref="GitBranchSnapshot"/> into the typed
/// <see cref="BranchesReport"/>.
/// </summary>
public static class BranchesReportMapper
{
    /// <summary>
    /// Builds a <see cref="BranchesReport"/> from a git branch snapshot.
    /// </summary>
    public static BranchesReport Map(GitBranchSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        List<BranchDto> dtos = snapshot.Branches
            .Select(b => new BranchDto(
                b.Name,
                b.IsRemote,
                b.IsCurrent,
                b.Upstream,
                b.UpstreamGone,
                b.Upstream is null || b.UpstreamGone ? null : b.Ahead,
                b.Upstream is null || b.UpstreamGone ? null : b.Behind,
                b.CommitHash))
            .ToList();

        // Schema version 1 and the "branches" command name identify this report shape to consuming
        // tools.
        return new BranchesReport(
            SchemaVersion: ReportSchema.Version,
            Command: "branches",
            Current: snapshot.CurrentBranch,
            Detached: snapshot.IsDetached,
            Branches: dtos);
    }
}
