namespace Graft.Core.Git;

/// <summary>A complete LFS lock listing or a precise reason it is unavailable.</summary>
public sealed record LockListResult(
	LockStatus Status,
	IReadOnlyList<LockInfo> Locks,
	bool OwnershipKnown,
	string? Detail = null)
{
	/// <summary>An empty failure result that preserves the reason for the caller.</summary>
	public static LockListResult Failure(LockStatus status, string? detail = null) =>
		new(status, [], false, detail);
}
