/*
 * Flattens the core AssetDiff into AssetDiffDto for JSON output, writing enums as their names
 * through EnumNames.Of and references and values through ValueDtoMapper. Map fills the top level
 * and the recreated old and new path pairs. MapExport builds each export, taking the class from
 * the new side or else the old, and hands properties to MapProperty and changed fields to
 * MapField, which reads each field from both sides through FieldValue.
 */
using Graft.Core.Diff;

namespace Graft.Application.Reports;

/// <summary>
/// Converts the core's asset-diff model to the report DTO.
/// </summary>
public static class AssetDiffDtoMapper {
    /// <summary>Maps a diff to its report DTO.</summary>
    public static AssetDiffDto Map(AssetDiff diff) {
        // A null diff throws before any mapping starts.
        ArgumentNullException.ThrowIfNull(diff);

        return new AssetDiffDto(
            EnumNames.Of(diff.Kind),
            diff.UnparsedReason,
            [.. diff.Exports.Select(MapExport)],
            [.. diff.RecreatedExports.Select(
                (ExportRename Rename) => new RecreatedExportDto(
                    Rename.Old.Value,
                    Rename.New.Value))]);
    }

    private static ExportDiffDto MapExport(ExportDiff export) {
        // When both sides are null, the class falls back to ObjectReference.Null.
        var Subject = export.New ?? export.Old;

        return new ExportDiffDto(
            export.Path.Value,
            EnumNames.Of(export.Change),
            ValueDtoMapper.MapReference(Subject?.Class ?? Core.Model.ObjectReference.Null),
            export.HasContentChanges,
            export.UnanalyzedDataChanged,
            [.. export.ChangedFields.Select((string Field) => MapField(export, Field))],
            [.. export.Properties.Select(MapProperty)],
            [.. export.Pins.Select(
                (PinChange Pin) => new PinChangeDto(
                    Pin.Path.Value,
                    Pin.PinName,
                    EnumNames.Of(Pin.Part),
                    EnumNames.Of(Pin.Change),
                    EnumNames.Of(Pin.Category),
                    Pin.Old,
                    Pin.New))]);
    }

    /// <summary>
    /// A missing Old or New value, as on an added or removed property, stays null in the DTO.
    /// </summary>
    private static PropertyChangeDto MapProperty(PropertyChange change) =>
        new(
            change.Path.Value,
            EnumNames.Of(change.Change),
            EnumNames.Of(change.Category),
            change.Old is null ? null : ValueDtoMapper.Map(change.Old),
            change.New is null ? null : ValueDtoMapper.Map(change.New));

    /// <summary>
    /// Each field is read from both sides separately, so an added export gets a null-reference old
    /// value.
    /// </summary>
    private static FieldChangeDto MapField(ExportDiff export, string field) =>
        new(field, FieldValue(export.Old, field), FieldValue(export.New, field));

    /// <summary>
    /// A missing side maps to a null reference, whatever field is asked for.
    /// </summary>
    private static ValueDto FieldValue(Core.Model.AssetExport? export, string field) {
        if (export is null) {
            return ValueDtoMapper.MapReference(Core.Model.ObjectReference.Null);
        }

        // Only Class, Super and Template are matched by name, and any other field name yields
        // ObjectFlags as a UInt32 scalar.
        return field switch {
            "Class" => ValueDtoMapper.MapReference(export.Class),
            "Super" => ValueDtoMapper.MapReference(export.Super),
            "Template" => ValueDtoMapper.MapReference(export.Template),
            _ => ValueDtoMapper.Map(Core.Model.ScalarValue.UInt32(export.ObjectFlags)),
        };
    }
}
