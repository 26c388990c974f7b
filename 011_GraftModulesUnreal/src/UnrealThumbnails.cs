using System;
using System.Collections.Generic;
using System.Linq;
using Graft.Modules.Unreal.UAssetApi;

namespace Graft.Modules.Unreal;

/// <summary>
/// Stored thumbnails of an asset (the cache UE writes on save, what the
/// editor shows in the content browser), in the file's own encoding.
/// Exposed for the host's gallery mode; never throws.
/// </summary>
public static class UnrealThumbnails
{
    public static IReadOnlyList<AssetThumbnail> Read(ReadOnlyMemory<byte> content)
    {
        // Checked before loading so that non-package bytes return an empty list without a library
        // exception.
        if (!HeaderProbe.Probe(content).IsSuccess)
        {
            return [];
        }

        UAssetAPI.UAsset asset;
        try { asset = UAssetLoader.Load(content, UAssetAPI.CustomSerializationFlags.SkipPreloadDependencyLoading); }
        catch (Exception exception) when (Graft.Modules.Unreal.UAssetApi.UAssetLoader.IsReadFailure(exception)) { return []; }

        // Entries that are null or have no image bytes are dropped; sizes are taken as absolute
        // values because stored width and height can be negative.
        return (asset.Thumbnails ?? new Dictionary<string, UAssetAPI.UnrealTypes.FObjectThumbnail>())
            .Where(t => t.Value?.CompressedImageData is { Length: > 0 })
            .Select(t => new AssetThumbnail(
                t.Key,
                Math.Abs(t.Value.Width),
                Math.Abs(t.Value.Height),
                FormatOf(t.Value.CompressedImageData!),
                t.Value.CompressedImageData))
            .ToList();
    }

    /// <summary>
    /// Identified by magic bytes; anything that is not PNG or JPEG is passed through as "unknown"
    /// and never rejected.
    /// </summary>
    private static string FormatOf(byte[] data) => data switch
    {
        [0x89, 0x50, 0x4E, 0x47, ..] => "png",
        [0xFF, 0xD8, 0xFF, ..] => "jpeg",
        _ => "unknown",
    };
}
