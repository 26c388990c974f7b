namespace Graft.Application.Assets;

/// <summary>How a comparison of two asset files ended.</summary>
public enum AssetDiffStatus
{
    /// <summary>Both sides were read and compared.</summary>
    Diffed,

    /// <summary>
    /// Not produced by the standalone service, which reads files from disk and never downloads.
    /// </summary>
    NotDownloaded,

    /// <summary>A side was too large to read.</summary>
    TooLarge,

    /// <summary>The format cannot express what a side holds.</summary>
    Unsupported,

    /// <summary>A side could not be parsed.</summary>
    Failed,
}
