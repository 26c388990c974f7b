namespace Graft.Core.Git;

/// <summary>
/// The outcome of dispatching a ref-update batch. <c>NewHead</c> is the host's <c>HEAD</c> commit hash
/// after the batch, when known.
/// </summary>
public sealed record GitApplyResult(GitApplyStatus Status, string? Message = null, string? Details = null, IReadOnlyList<string>? ConflictPaths = null, string? NewHead = null)
{
    /// <summary>True when the batch landed cleanly; only <c>Done</c> counts.</summary>
    public bool Succeeded => Status == GitApplyStatus.Done;

    /// <summary>Paths that hit a merge conflict; empty when nothing conflicted (including all success and non-conflict failure cases).</summary>
    public IReadOnlyList<string> Conflicts => ConflictPaths ?? Array.Empty<string>();
}
