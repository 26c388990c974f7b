using System.Runtime.InteropServices;
using UAssetAPI;
using UAssetAPI.UnrealTypes;

namespace Graft.Modules.Unreal.UAssetApi;

/// <summary>
/// Parses an asset's bytes into a <see cref="UAsset"/> with UAssetAPI - the step every consumer
/// of UAssetAPI shares.
/// <para>
/// Nothing here fixes an engine version: the asset is loaded with
/// <see cref="EngineVersion.UNKNOWN"/>, leaving UAssetAPI to work out the engine from the
/// asset itself.
/// </para>
/// </summary>
internal static class UAssetLoader
{
    /// <summary>
    /// Loads one asset's bytes with the given <paramref name="flags"/>.
    /// </summary>
    public static UAsset Load(ReadOnlyMemory<byte> content, CustomSerializationFlags flags)
    {
        // Disposing the reader when Load returns is fine because the UAsset constructor consumes
        // the stream before returning.
        using var reader = new AssetBinaryReader(OpenStream(content), null!);
        return new UAsset(
            reader,
            EngineVersion.UNKNOWN,
            null!,
            false,
            flags,
            GameSpecificOverride.None);
    }

    /// <summary>
    /// True only for an ordinary failure in reading the asset's own bytes - the kind a reader
    /// answers with its "couldn't parse this" result rather than a crash.
    /// <para>
    /// Deliberately everything that isn't one of the process-level failures that must never be
    /// swallowed as a routine outcome (cancellation, out of memory, a stack overflow).
    /// </para>
    /// </summary>
    public static bool IsReadFailure(Exception exception)
        => exception is not (OperationCanceledException or OutOfMemoryException or StackOverflowException);

    /// <summary>
    /// Exposes already-owned bytes to UAssetAPI as a stream.
    /// </summary>
    private static Stream OpenStream(ReadOnlyMemory<byte> content)
    {
        // Reuses the array behind the memory without copying, honouring its offset and count so
        // bytes outside the slice are never exposed.
        if (MemoryMarshal.TryGetArray(content, out var segment) && segment.Array is not null)
        {
            // Read-only, so parsing cannot alter the caller's bytes.
            return new MemoryStream(segment.Array, segment.Offset, segment.Count, writable: false);
        }

        // Memory not backed by an array is copied once into a fresh buffer.
        return new MemoryStream(content.ToArray(), writable: false);
    }
}
