using Graft.Application.Reports;
using Graft.Core.Text;

namespace Graft.Cli;

/// <summary>The rebase command's plain-text output: the plan, or the run's current state and any
/// conflict.</summary>
internal static class RebaseTextFormatter
{
    /// <summary>Each entry as a git-rebase-todo line: action, short id, subject.</summary>
    public static void Write(TextWriter output, RebasePlanReport plan)
    {
        // Commit ids are cut to at most 12 characters; TrimEnd drops the trailing space left by an
        // empty subject.
        foreach (RebasePlanEntryDto entry in plan.Entries)
            output.WriteLine($"{entry.Action} {entry.Commit[..Math.Min(12, entry.Commit.Length)]} {entry.Subject}".TrimEnd());
    }

    /// <summary>The run's state: position, conflicted paths, then any entries still left.</summary>
    public static void Write(TextWriter output, RebaseReport report)
    {
        RebaseStateDto state = report.State;
        // An explicit message takes the place of the completed or aborted line.
        if (report.Message is not null) output.WriteLine(report.Message);
        else if (report.Outcome == "completed") output.WriteLine(Texts.Get("Cli.RebaseTextFormatter.157"));
        else if (report.Outcome == "aborted") output.WriteLine(Texts.Get("Cli.RebaseTextFormatter.158"));
        // With no rebase in progress only status adds a line, so continue and abort print just
        // their outcome.
        if (!state.InProgress)
        {
            if (report.Action == "status") output.WriteLine(Texts.Get("Cli.RebaseTextFormatter.159"));
            return;
        }
        // Invariant formatting keeps the position numbers independent of culture.
        output.WriteLine(Texts.FormatInvariant("Cli.RebaseTextFormatter.160", state.Current, state.Total, state.StopReason));
        // "U" matches Git's marker for unmerged paths.
        foreach (string path in state.ConflictedPaths) output.WriteLine("U " + path);
        foreach (RebaseTodoDto remaining in state.Remaining)
            output.WriteLine(Texts.Format("Cli.RebaseTextFormatter.161", remaining.Action,
                remaining.Commit[..Math.Min(12, remaining.Commit.Length)], remaining.Subject).TrimEnd());
    }
}
