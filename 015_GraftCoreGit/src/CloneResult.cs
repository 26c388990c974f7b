namespace Graft.Core.Git;

/// <summary>
/// The outcome of a clone attempt. <c>Message</c> is the user-facing line, <c>LfsAvailable</c> tells
/// whether git-lfs is available for the target, <c>RawOutput</c> is git's captured output (if any), and
/// <c>Elapsed</c> is the wall time the clone took.
/// </summary>
public sealed record CloneResult(CloneStatus Status, string TargetDirectory, string Message, string? RawOutput, bool LfsAvailable, TimeSpan Elapsed)
{
    /// <summary>True when the clone produced a working checkout.</summary>
    public bool Succeeded => Status == CloneStatus.Cloned;
}
