/*
 * Builds a merge report from an asset merge result. A result without a merge yields a report
 * carrying only the result's status and message. Otherwise the status is "ok", with the merge
 * kind, format and counts, plus change and conflict lists. MapConflict converts each conflict, and
 * MapObject converts each side's enclosing object. Enum values become strings through
 * EnumNames.Of.
 */
using Graft.Application.Assets;
using Graft.Core.Merge;
using Graft.Core.Model;

namespace Graft.Application.Reports;

/// <summary>Maps domain asset-merge results into named report DTOs.</summary>
public static class MergeReportMapper
{
    /// <summary>Maps an asset merge result.</summary>
    public static MergeReport Map(string path, AssetMergeResult result)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(result);
        AssetMerge? merge = result.Merge;
        // With no merge, kind and format stay null, both counts are zero and both lists are null.
        if (merge is null)
        {
            return new MergeReport(
                ReportSchema.Version,
                "merge",
                path,
                EnumNames.Of(result.Status),
                null,
                result.Message,
                null,
                0,
                0,
                null,
                null,
                false);
        }

        // An unmergeable merge puts its reason in Message and leaves Changes and Conflicts null,
        // while the counts still come from the merge.
        bool unmergeable = merge.Kind == AssetMergeKind.Unmergeable;
        // Status is always "ok" here, and the merge kind carries the outcome.
        return new MergeReport(
            ReportSchema.Version,
            "merge",
            path,
            "ok",
            EnumNames.Of(merge.Kind),
            merge.UnmergeableReason,
            result.FormatId,
            merge.AutoResolvedCount,
            merge.UnresolvedCount,
            unmergeable ? null : [.. merge.Changes.Select(c => new MergeChangeDto(c.Path.Value, EnumNames.Of(c.Source), c.BothSides))],
            unmergeable ? null : [.. merge.Conflicts.Select(MapConflict)],
            false);
    }

    /// <summary>
    /// A side with no value maps to null, not to an empty ValueDto.
    /// </summary>
    private static MergeConflictDto MapConflict(MergeConflict conflict) =>
        new(
            conflict.Path.Value,
            EnumNames.Of(conflict.Kind),
            EnumNames.Of(conflict.Category),
            EnumNames.Of(conflict.Resolution),
            conflict.IsResolved,
            conflict.Base is null ? null : ValueDtoMapper.Map(conflict.Base),
            conflict.Ours is null ? null : ValueDtoMapper.Map(conflict.Ours),
            conflict.Theirs is null ? null : ValueDtoMapper.Map(conflict.Theirs),
            MapObject(conflict.BaseObject),
            MapObject(conflict.OursObject),
            MapObject(conflict.TheirsObject));

    /// <summary>
    /// Only the export's object name and class reference are kept.
    /// </summary>
    private static MergeObjectDto? MapObject(AssetExport? export) =>
        export is null ? null : new MergeObjectDto(export.ObjectName, ValueDtoMapper.MapReference(export.Class));
}
