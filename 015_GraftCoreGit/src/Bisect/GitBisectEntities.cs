namespace Graft.Core.Git.Bisect;

//A change applied to one commit during a bisect
public enum GitBisectMark
{
    Good,
    Bad,
    Skip
}

//The current state of a bisect session.
//
//One sealed shape with the on/off switch called out as its own field, rather than a base record with an empty subtype.
public sealed record GitBisectState(
    bool InProgress,
    string? Bad,
    IReadOnlyList<string> Good,
    IReadOnlyList<string> Skipped,
    string? StartPoint,
    string? Current,
    int? StepsRemaining,
    int? CandidatesRemaining,
    string? FirstBad)
{
    /// <summary>
    /// The idle state: no marks recorded, so every list is empty and every optional field is null.
    /// </summary>
    public static GitBisectState None { get; } = new(
        InProgress: false,
        Bad: null,
        Good: [],
        Skipped: [],
        StartPoint: null,
        Current: null,
        StepsRemaining: null,
        CandidatesRemaining: null,
        FirstBad: null);
}
