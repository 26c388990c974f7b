using System.Collections.Generic;

namespace Graft.Application.Reports;

/// <summary>
/// Wire payload for the running session's <c>BISECT_*</c> sentinel state.
/// </summary>
public sealed record BisectStateDto(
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
    /// <summary>Whether a session is currently running.</summary>
    public bool InProgress { get; init; } = InProgress;

    /// <summary>The session's bad pointer; absent before the first <c>bad</c>.</summary>
    public string? Bad { get; init; } = Bad;

    /// <summary>Recorded good bounds.</summary>
    public IReadOnlyList<string> Good { get; init; } = Good;

    /// <summary>Sorted, deduplicated skipped-oid list.</summary>
    public IReadOnlyList<string> Skipped { get; init; } = Skipped;

    /// <summary>Branch the session started on; absent when started detached.</summary>
    public string? StartPoint { get; init; } = StartPoint;

    /// <summary>HEAD at capture; absent only if HEAD cannot be read.</summary>
    public string? Current { get; init; } = Current;

    /// <summary>Always emitted; null only when fewer than two commits remain.</summary>
    public int? StepsRemaining { get; init; } = StepsRemaining;

    /// <summary>Always emitted; null only when fewer than two commits remain.</summary>
    public int? CandidatesRemaining { get; init; } = CandidatesRemaining;

    /// <summary>Non-null only when the session reached its result state.</summary>
    public string? FirstBad { get; init; } = FirstBad;
}
