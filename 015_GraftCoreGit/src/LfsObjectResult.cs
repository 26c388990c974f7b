namespace Graft.Core.Git;

/// <summary>
/// The availability of a Git LFS object's real content at read time, as the host reads it (Git LFS only
/// smudges files in a work tree on checkout, so file bytes are not the content until it has run).
/// </summary>
public enum LfsObjectStatus
{
    /// <summary>The object's content is in the local LFS cache and matches its oid.</summary>
    Found,

    /// <summary>The object was never downloaded (partial checkout); rendered like the work tree's '-' marker.</summary>
    NotDownloaded,

    /// <summary>The cached content exceeds the host's size budget; the host does not materialize it.</summary>
    TooLarge,

    /// <summary>A cache entry exists but its size or digest does not match the pointer (damaged cache).</summary>
    Corrupt
}

/// <summary>
/// One LFS object's read-time result: the <see cref="Status" /> and, for <see cref="LfsObjectStatus.Found" />,
/// the real bytes — the same kind of ready-made content an archive or a bare repository yields, so the
/// callers that read them need no second content path.
/// </summary>
public sealed record LfsObjectResult(LfsObjectStatus Status, ReadOnlyMemory<byte> Content);
