namespace Graft.Application.Reports;

/// <summary>One lock. <see cref="IsMine"/> is <c>null</c> when ownership could not be established.</summary>
public sealed record LockDto(string Id, string Path, string Owner, string? LockedAt, bool? IsMine);
