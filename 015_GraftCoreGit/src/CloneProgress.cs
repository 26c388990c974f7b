namespace Graft.Core.Git;

/// <summary>
/// A progress sample for an in-flight clone: the wall-clock <c>Elapsed</c> since the clone started
/// and the <c>BytesOnDisk</c> at that point.
/// </summary>
public sealed record CloneProgress(TimeSpan Elapsed, long BytesOnDisk);
