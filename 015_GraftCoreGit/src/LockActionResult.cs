namespace Graft.Core.Git;

/// <summary>
/// The outcome of a lock action against a code host.
/// </summary>
public enum LockStatus
{
    /// <summary>The action succeeded; for an acquisition, <see cref="LockActionResult.Lock" /> is the new lock.</summary>
    Success,

    /// <summary>The path is already locked.</summary>
    AlreadyLocked,

    /// <summary>No own lock exists for the path.</summary>
    NotFound,

    /// <summary>
    /// The lifecycle points to a provider (e.g. "github", "gitlab") while no host has registered the
    /// corresponding locking service yet; the host surfaces this as a hint rather than an error.
    /// </summary>
    NoLockingProvider,

    /// <summary>
    /// The host's locking service runs but declined the action; <see cref="LockActionResult.Detail" />
    /// carries the host's explanation.
    /// </summary>
    Rejected,

    /// <summary>
    /// The locking service could not be reached or its answer could not be decoded;
    /// <see cref="LockActionResult.Detail" /> explains.
    /// </summary>
    Failed
}

/// <summary>
/// The result of a lock action against the lifecycle's lock service.
/// </summary>
/// <param name="Status">Whether the action succeeded and why not otherwise.</param>
/// <param name="Lock">The new lock, present for <see cref="LockStatus.Success" /> of an acquisition.</param>
/// <param name="Detail">Further explanation, e.g. the host's own lock when it blocks an acquisition.</param>
public sealed record LockActionResult(LockStatus Status, LockInfo? Lock = null, string? Detail = null);
