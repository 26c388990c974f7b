/*
 * Converts between rebase domain types and the report records used for machine-readable output.
 * MapPlan seeds an editable plan in which every commit starts as a pick with no message. ToPlan
 * reads an edited copy back and returns null with an error text on the first bad entry. Map and
 * MapStatus both build a RebaseReport through the shared MapState, so results and status queries
 * share one state shape.
 */
using Graft.Core.Git.Rebase;
namespace Graft.Application.Reports;
/// <summary>
/// Editable rebase plan: edit the action of each line, then read it back
/// with <see cref="RebaseReportMapper.ToPlan"/>.
/// </summary>
public sealed record RebasePlanReport(
    int SchemaVersion, string Command, string Upstream, string? Onto,
    IReadOnlyList<RebasePlanEntryDto> Entries);
/// <summary>Result of a rebase action or a status query.</summary>
public sealed record RebaseReport(int SchemaVersion, string Command, string Action, string Outcome,
    string? Message, RebaseStateDto? State);
/// <summary>In-progress rebase state (counts, not the full todo list).</summary>
public sealed record RebaseStateDto(
    bool InProgress, string StopReason, int Current, int Total, string HeadName, string? Onto,
    string? StoppedCommit, IReadOnlyList<RebaseTodoDto> Remaining, IReadOnlyList<string> ConflictedPaths);
public sealed record RebaseTodoDto(string Action, string? Commit, string Subject);
/// <summary>Maps rebase results/state onto the machine-readable report DTOs.</summary>
public static class RebaseReportMapper
{
    public static RebasePlanReport MapPlan(string upstream, string? onto, IReadOnlyList<GitRebaseCommit> commits)
    {
        ArgumentNullException.ThrowIfNull(upstream); ArgumentNullException.ThrowIfNull(commits);
        return new RebasePlanReport(ReportSchema.Version, "rebase", upstream, onto,
            [.. commits.Select(c => new RebasePlanEntryDto(c.Oid, c.Subject, EnumNames.Of(GitRebaseAction.Pick), null))]);
    }

    /// <summary>Build a <see cref="GitRebasePlan"/> from an (edited) plan report.</summary>
    public static GitRebasePlan? ToPlan(RebasePlanReport report, out string? error)
    {
        ArgumentNullException.ThrowIfNull(report);
        error = null;
        // Entries is checked even though it is declared non-nullable, because a deserialized
        // report can still carry null there.
        if (string.IsNullOrWhiteSpace(report.Upstream) || report.Entries is null)
        { error = Core.Text.Texts.Get("App.RebaseReportMapper.64"); return null; }

        var entries = new List<GitRebasePlanEntry>();
        foreach (var e in report.Entries)
        {
            // Action parsing ignores case. IsDefined also rejects numeric text such as "7", which
            // TryParse accepts even when no action has that value. A blank commit fails here too,
            // with the same error carrying the action text.
            if (string.IsNullOrWhiteSpace(e.Commit) || !Enum.TryParse<GitRebaseAction>(e.Action, true, out var action)
                || !Enum.IsDefined(action))
            { error = Core.Text.Texts.Format("App.RebaseReportMapper.65", e.Action); return null; }
            entries.Add(new GitRebasePlanEntry(e.Commit, action, e.Message));
        }
        // A whitespace-only Onto from an edited report becomes null rather than being used as a
        // target name.
        return new GitRebasePlan(report.Upstream, string.IsNullOrWhiteSpace(report.Onto) ? null : report.Onto, entries);
    }

    public static RebaseReport Map(string action, GitRebaseResult result)
    {
        ArgumentNullException.ThrowIfNull(action); ArgumentNullException.ThrowIfNull(result);
        return new RebaseReport(ReportSchema.Version, "rebase", action,
            EnumNames.Of(result.Outcome), result.Message, MapState(result.State));
    }

    public static RebaseReport MapStatus(GitRebaseState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Status queries have no outcome or message, so "status" fills both the action and outcome
        // slots.
        return new RebaseReport(ReportSchema.Version, "rebase", "status", "status", null, MapState(state));
    }

    private static RebaseStateDto MapState(GitRebaseState state) =>
        new(state.InProgress, EnumNames.Of(state.StopReason), state.Current, state.Total, state.HeadName,
            state.Onto, state.StoppedCommit,
            [.. state.Remaining.Select(l => new RebaseTodoDto(l.Action, l.Commit, l.Subject))],
            state.ConflictedPaths);
}
