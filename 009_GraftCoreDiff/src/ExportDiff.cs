namespace Graft.Core.Diff;

using System.Diagnostics.CodeAnalysis;

using Graft.Core.Model;

/// <summary>
/// Describes how one export changed between two packages.
/// </summary>
public sealed record ExportDiff
{
    /// <summary>
    /// Stable UAsset property name for an export class.
    /// </summary>
    public const string ClassField = "Class";

    /// <summary>
    /// Stable UAsset property name for an export super class.
    /// </summary>
    public const string SuperField = "Super";

    /// <summary>
    /// Stable UAsset property name for an export template.
    /// </summary>
    public const string TemplateField = "Template";

    /// <summary>
    /// Stable UAsset property name for export object flags.
    /// </summary>
    public const string ObjectFlagsField = "ObjectFlags";

    /// <summary>
    /// Logical path below the compared table.
    /// </summary>
    private readonly ModelPath path;

    /// <summary>
    /// Lifecycle operation for the export.
    /// </summary>
    private readonly ChangeKind change;

    /// <summary>
    /// Old exact export, or <see langword="null"/> when the export is new.
    /// </summary>
    private readonly AssetExport? oldValue;

    /// <summary>
    /// New exact export, or <see langword="null"/> when the export was removed.
    /// </summary>
    private readonly AssetExport? newValue;

    /// <summary>
    /// Known header and native-property semantic property differences.
    /// </summary>
    private readonly EquatableArray<PropertyChange> properties;

    /// <summary>
    /// Known pin semantic differences.
    /// </summary>
    private readonly EquatableArray<PinChange> pins;

    /// <summary>
    /// Known exact field names that differ even when semantic details cannot name every field.
    /// </summary>
    private readonly EquatableArray<string> changedFields;

    /// <summary>
    /// Whether owner-specific export data changed while analyzed header fields did not.
    /// </summary>
    private readonly bool unanalyzedDataChanged;

    /// <summary>
    /// Gets the logical path below the compared table.
    /// </summary>
    public required ModelPath Path
    {
        // A private field behind an init accessor keeps the record's generated equality based on
        // these fields, so two diffs with equal contents compare equal.
        get => path;
        init => path = value;
    }

    /// <summary>
    /// Gets the lifecycle operation for the export.
    /// </summary>
    public required ChangeKind Change
    {
        get => change;
        init => change = value;
    }

    /// <summary>
    /// Gets the old exact export, or <see langword="null"/> when the export is new.
    /// </summary>
    public AssetExport? Old
    {
        get => oldValue;
        init => oldValue = value;
    }

    /// <summary>
    /// Gets the new exact export, or <see langword="null"/> when the export was removed.
    /// </summary>
    public AssetExport? New
    {
        get => newValue;
        init => newValue = value;
    }

    /// <summary>
    /// Gets known header and native-property semantic property differences.
    /// </summary>
    public EquatableArray<PropertyChange> Properties
    {
        get => properties;
        init => properties = value;
    }

    /// <summary>
    /// Gets known pin semantic differences.
    /// </summary>
    public EquatableArray<PinChange> Pins
    {
        get => pins;
        init => pins = value;
    }

    /// <summary>
    /// Gets known exact field names that differ even when semantic details cannot name every field.
    /// </summary>
    public EquatableArray<string> ChangedFields
    {
        get => changedFields;
        init => changedFields = value;
    }

    /// <summary>
    /// Gets a value indicating whether owner-specific export data changed while analyzed header fields did not.
    /// </summary>
    public bool UnanalyzedDataChanged
    {
        get => unanalyzedDataChanged;
        init => unanalyzedDataChanged = value;
    }

    /// <summary>
    /// Gets a value indicating whether a changed export has analyzed semantic change details.
    /// </summary>
    public bool HasAnalyzedChanges
        => Change != ChangeKind.Changed || !Properties.IsEmpty || !ChangedFields.IsEmpty || !Pins.IsEmpty;

    /// <summary>
    /// Gets a value indicating whether any semantic change details preserve a content classification.
    /// </summary>
    public bool HasContentChanges
        => Change != ChangeKind.Changed
           || !ChangedFields.IsEmpty
           || Properties.Any(p => p.Category == ChangeCategory.Content)
           || Pins.Any(p => p.Category == ChangeCategory.Content);

    /// <summary>
    /// Determines whether this export has semantic changes in the specified category.
    /// </summary>
    public bool Has(ChangeCategory category)
        => Properties.Any(p => p.Category == category) || Pins.Any(p => p.Category == category);
}
