/*
 * Each mapper stamps the current ReportSchema version and a fixed command name and reduces the Git
 * result to one status string. Success gives a word such as "done" or "committed"; anything else
 * gives the enum name from EnumNames.Of. A null result throws, and the other arguments pass
 * through unchanged.
 */
using Graft.Core.Git;
using Graft.Core.Git.Status;

namespace Graft.Application.Reports;

/// <summary>Maps the Core Git service results for write commands onto the report DTOs.</summary>
public static class WriteReportMapper
{
    public static CommitReport MapCommit(GitCommitResult result, bool amended, string? message)
    {
        ArgumentNullException.ThrowIfNull(result);
        // Only the Committed status exposes the commit Oid. Any other status yields a null Oid
        // along with that status's enum name.
        var committed = result.Status == GitCommitStatus.Committed;
        return new CommitReport(ReportSchema.Version, "commit", committed ? "committed" : EnumNames.Of(result.Status),
            committed ? result.Oid : null, amended, message);
    }

    public static BranchReport MapBranch(string action, string name, string? startPoint, GitOperationResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        return new BranchReport(ReportSchema.Version, "branch", action, name, startPoint, StatusOf(result), result.Message);
    }

    public static SwitchReport MapSwitch(string name, bool isRemote, GitOperationResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        return new SwitchReport(ReportSchema.Version, "switch", name, isRemote, StatusOf(result), result.Message);
    }

    public static SyncReport MapSync(string command, GitOperationResult result, StatusSnapshot? snapshot)
    {
        ArgumentNullException.ThrowIfNull(result);
        // Branch, upstream and the ahead and behind counts appear only when the operation
        // succeeded and a snapshot was given. Otherwise all four are null, though the message is
        // still reported.
        var ok = result.Succeeded && snapshot != null;
        return new SyncReport(ReportSchema.Version, command, StatusOf(result),
            ok ? snapshot!.Branch : null, ok ? snapshot!.Upstream : null,
            ok ? snapshot!.Ahead : null, ok ? snapshot!.Behind : null, result.Message);
    }

    /// <summary>
    /// Any success becomes "done" whatever its specific status value, while failures keep their
    /// enum name.
    /// </summary>
    private static string StatusOf(GitOperationResult result) =>
        result.Succeeded ? "done" : EnumNames.Of(result.Status);
}
