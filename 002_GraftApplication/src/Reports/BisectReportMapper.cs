using Graft.Core.Git;
using Graft.Core.Git.Bisect;

namespace Graft.Application.Reports;

/// <summary>
/// Converts a <c>git bisect</c> result to its report DTO.
/// </summary>
public static class BisectReportMapper {
    /// <summary>Maps an action's result to its report DTO.</summary>
    public static BisectReport Map(string action, GitBisectResult result) {
        ArgumentNullException.ThrowIfNull(action);
        ArgumentNullException.ThrowIfNull(result);

        // Schema version and command are fixed; every subcommand shares this shape and differs in
        // action and status.
        return new BisectReport(
            ReportSchema.Version,
            "bisect",
            action,
            EnumNames.Of(result.Status),
            result.Message,
            MapState(result.State));
    }

    /// <summary>Maps the current state to a status report, with no message.</summary>
    public static BisectReport MapStatus(GitBisectState state) {
        ArgumentNullException.ThrowIfNull(state);

        // A status query runs no operation, so it always reports Succeeded with no message.
        return new BisectReport(
            ReportSchema.Version,
            "bisect",
            "status",
            EnumNames.Of(GitOperationStatus.Succeeded),
            null,
            MapState(state));
    }

    private static BisectStateDto MapState(GitBisectState state) => new(
        state.InProgress,
        state.Bad,
        state.Good,
        state.Skipped,
        state.StartPoint,
        state.Current,
        state.StepsRemaining,
        state.CandidatesRemaining,
        state.FirstBad);
}
