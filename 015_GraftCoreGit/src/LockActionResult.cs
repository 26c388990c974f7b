namespace Graft.Core.Git;

/// <summary>
/// The result of a lock action against the lifecycle's lock service.
/// </summary>
/// <param name="Status">Whether the action succeeded and why not otherwise.</param>
/// <param name="Lock">The new lock, present for <see cref="LockStatus.Ok" /> of an acquisition.</param>
/// <param name="Detail">Further explanation, e.g. the host's own lock when it blocks an acquisition.</param>
public sealed record LockActionResult(LockStatus Status, LockInfo? Lock = null, string? Detail = null);
