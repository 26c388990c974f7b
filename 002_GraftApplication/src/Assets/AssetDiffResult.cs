using Graft.Core.Diff;
using Graft.Core.Formats;
using Graft.Core.Model;

namespace Graft.Application.Assets;

/// <summary>
/// The answer to one asset comparison. On <see cref="AssetDiffStatus.Diffed"/> the
/// <see cref="Diff"/> carries the structural diff; any other status carries the
/// <see cref="Message"/> to show and no diff.
/// </summary>
public sealed record AssetDiffResult
{
    public required AssetDiffStatus Status { get; init; }

    public AssetDiff? Diff { get; init; }

    public string? Message { get; init; }

    public string? FormatId { get; init; }

    public string? FormatName { get; init; }

    /// <summary>The format's own vocabulary for the diff.</summary>
    public DiffTerms Terms { get; init; } = DiffTerms.Generic;

    public AssetFormatInfo? OldFormat { get; init; }

    public AssetFormatInfo? NewFormat { get; init; }

    /// <summary>A result that carries no diff, with the user-facing reason.</summary>
    public static AssetDiffResult Without(AssetDiffStatus status, string? message) => new()
    {
        Status = status,
        Message = message,
    };
}
