namespace Graft.Modules.Unreal;

/// <summary>
/// One thumbnail stored in an asset: its name in the thumbnail table, its size in pixels, its image
/// format ("png", "jpeg" or "unknown") and the image bytes as stored.
/// </summary>
public sealed record AssetThumbnail(string Name, int Width, int Height, string Format, byte[] Data);
