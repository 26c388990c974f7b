using System.Collections.Generic;

namespace Graft.Core.Git.Rebase;

public sealed record GitRebasePlan(string Upstream, string Onto, IReadOnlyList<GitRebasePlanEntry> Entries);

public sealed record GitRebasePlanEntry(string Commit, GitRebaseAction Action, string? Message = null);

public sealed record GitRebaseResult(GitRebaseOutcome Outcome, string Message, GitRebaseState State, string? Details = null)
{
    /// <summary>
    /// An aborted rebase also counts as succeeded; every other outcome yields false.
    /// </summary>
    public bool Succeeded => Outcome is GitRebaseOutcome.Completed or GitRebaseOutcome.Aborted;
}

public sealed record GitRebaseState(
    bool InProgress,
    GitRebaseStopReason StopReason,
    int Current,
    int Total,
    string? HeadName,
    string? Onto,
    string? StoppedCommit,
    IReadOnlyList<GitRebaseTodoLine> Remaining,
    IReadOnlyList<string> ConflictedPaths)
{
    /// <summary>
    /// Shared idle state with zero counters, null names and empty, non-null lists.
    /// </summary>
    public static GitRebaseState None { get; } = new(
        false,
        GitRebaseStopReason.None,
        0,
        0,
        null,
        null,
        null,
        System.Array.Empty<GitRebaseTodoLine>(),
        System.Array.Empty<string>());
}

public sealed record GitRebaseTodoLine(string Action, string Commit, string Subject);
