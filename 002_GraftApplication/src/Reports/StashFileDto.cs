namespace Graft.Application.Reports;

/// <summary>
/// One JSON record of a file owned by a stash, with its <see cref="Change"/> and,
/// for a rename, its <see cref="OldPath"/>. <see cref="IsUntracked"/> marks a file
/// that was not tracked and <see cref="IsAsset"/> a file treated as an asset.
/// </summary>
public sealed record StashFileDto(
    string Path,
    string? OldPath,
    string Change,
    bool IsUntracked,
    bool IsAsset);
