using System.Security.Cryptography;

namespace Graft.Core.Git;

/// <summary>
/// Reads a Git LFS object's bytes straight from the repository's object cache (<c>lfs/objects</c> of the
/// common directory, the layout <c>git lfs pull</c> writes), verifying size and SHA-256 digest against the
/// pointer. A missing cache entry is reported as <see cref="LfsObjectStatus.NotDownloaded" /> (recoverable
/// with <c>git lfs pull</c>), one exceeding the host's size budget as <see cref="LfsObjectStatus.TooLarge" />,
/// one failing verification as <see cref="LfsObjectStatus.Corrupt" />.
/// </summary>
public sealed class LfsObjectStore
{
    private readonly string _objectsDirectory;

    /// <summary>Creates a store over the LFS cache under <paramref name="location" />' common directory.</summary>
    public LfsObjectStore(RepositoryLocation location)
    {
        ArgumentNullException.ThrowIfNull(location);
        _objectsDirectory = Path.Combine(location.CommonDirectory, "lfs", "objects");
    }

    /// <summary>
    /// Reads <paramref name="lfsPointer" />' content from the cache.
    /// </summary>
    /// <param name="lfsPointer">A pointer of the same repository; its size gates the read.</param>
    /// <param name="maxBytes">The largest real content the host materializes.</param>
    /// <param name="cancellationToken">A cancellation token; a cancelled read raises
    /// <see cref="OperationCanceledException" />.</param>
    /// <returns><see cref="LfsObjectStatus.Found" /> with the bytes, or the degraded status.</returns>
    public async Task<LfsObjectResult> ReadAsync(LfsPointer lfsPointer, long maxBytes, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(lfsPointer);
        ArgumentOutOfRangeException.ThrowIfNegative(maxBytes);

        // Gated on the pointer's declared size, so an oversized object is never read from disk.
        if (lfsPointer.Size > maxBytes)
        {
            return new LfsObjectResult(LfsObjectStatus.TooLarge, ReadOnlyMemory<byte>.Empty);
        }

        // The cache is sharded by the first two and next two hex characters, e.g. oid "ab12…"
        // lives at ab/12/ab12….
        var path = Path.Combine(
            _objectsDirectory, lfsPointer.Oid[..2], lfsPointer.Oid.Substring(2, 2), lfsPointer.Oid);

        byte[] bytes;
        try
        {
            bytes = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            return new LfsObjectResult(LfsObjectStatus.NotDownloaded, ReadOnlyMemory<byte>.Empty);
        }

        // The length is compared before hashing, and the lowercase hex digest must equal the oid
        // exactly, as TryParse accepts only lowercase oids.
        return bytes.Length == lfsPointer.Size &&
               Convert.ToHexStringLower(SHA256.HashData(bytes)) == lfsPointer.Oid
            ? new LfsObjectResult(LfsObjectStatus.Found, bytes)
            : new LfsObjectResult(LfsObjectStatus.Corrupt, ReadOnlyMemory<byte>.Empty);
    }
}
