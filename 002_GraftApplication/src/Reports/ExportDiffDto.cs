/*
 * Describes one changed path in an export diff: its change, class, and per-field, property and pin
 * changes.
 */
namespace Graft.Application.Reports;

public sealed record ExportDiffDto(
    string Path,
    string Change,
    ValueDto Class,
    bool HasContentChanges,
    bool UnanalyzedDataChanged,
    IReadOnlyList<FieldChangeDto> ChangedFields,
    IReadOnlyList<PropertyChangeDto> Properties,
    IReadOnlyList<PinChangeDto> Pins);
