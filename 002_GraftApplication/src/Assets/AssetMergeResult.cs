using Graft.Core.Merge;

namespace Graft.Application.Assets;

/// <summary>
/// The answer to one asset merge: the result document built from two sides and a common ancestor.
/// </summary>
/// <remarks>
/// On <see cref="AssetDiffStatus.Ok"/> the <see cref="Merge"/> carries the format-independent
/// <see cref="AssetMerge"/>. Any other status carries the <see cref="Message"/> a driver should
/// show and no merge, the same no-result-but-a-reason shape as <see cref="AssetDiffResult"/>.
/// </remarks>
public sealed record AssetMergeResult
{
    /// <summary>What happened. Only <see cref="AssetDiffStatus.Ok"/> carries a merge.</summary>
    public required AssetDiffStatus Status { get; init; }

    /// <summary>The merged asset, or none when the merge is not OK.</summary>
    public AssetMerge? Merge { get; init; }

    /// <summary>The message shown for a result that cannot be produced.</summary>
    public string? Message { get; init; }

    /// <summary>The detected format's stable id, or none when no format answered.</summary>
    public string? FormatId { get; init; }

    /// <summary>The detected format's user-facing name, or none when no format answered.</summary>
    public string? FormatName { get; init; }

    /// <summary>Whether the detected format can write a result document at all.</summary>
    public bool CanWrite { get; init; }

    /// <summary>A result that carries no merge, with the user-facing reason.</summary>
    public static AssetMergeResult Without(AssetDiffStatus status, string message) => new()
    {
        Status = status,
        Message = message,
    };
}
