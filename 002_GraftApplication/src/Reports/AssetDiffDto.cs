namespace Graft.Application.Reports;

/// <summary>
/// The snake_case JSON shape of <c>graft asset-diff --json</c>.
/// </summary>
/// <param name="Kind">The diff kind, by enum name.</param>
/// <param name="UnparsedReason">Set when the asset could not be analyzed.</param>
/// <param name="Exports">The per-export changes for parsed assets.</param>
/// <param name="RecreatedExports">The exports paired as recreated, old path with new.</param>
public sealed record AssetDiffDto(
    string Kind,
    string? UnparsedReason,
    IReadOnlyList<ExportDiffDto> Exports,
    IReadOnlyList<RecreatedExportDto> RecreatedExports);
