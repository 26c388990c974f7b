namespace Graft.Application.Reports;

/// <summary>
/// One entry of the working tree relative to HEAD. State is the display
/// label (StatusReportMapper.StateOf); Index/Worktree name the StatusChange
/// values. OriginalPath is the rename/copy source, or empty when nothing was
/// renamed. IsAsset tells whether Path resolves to an asset ancestor (and
/// hence has indexable content).
/// </summary>
public sealed record StatusFileDto(
    string Path,
    string OriginalPath,
    string State,
    string Index,
    string Worktree,
    bool IsAsset)
{
}
