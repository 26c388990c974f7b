namespace Graft.Application.Reports;

/// <summary>
/// A file changed by a commit.
/// </summary>
public sealed record CommitFileDto(
    string Path,
    string? OldPath,
    string Change,
    bool IsAsset);
