/*
 * Compares two parsed packages export by export and produces an AssetDiff. If either package is
 * unparsed, Diff stops at once; otherwise it normalizes both packages and lets
 * RecreatedExportMatcher split the old exports into kept ones and recreations. MatchExports pairs
 * the kept old exports with the new ones by path, and DiffExport compares each pair. It checks
 * header fields, raw data and status, and pins, and walks the properties recursively through
 * DiffProperties, DiffValue, DiffArray, DiffSet and DiffMap, which all append to one shared change
 * list. Results are sorted ordinally by path, and the highest-ranked change category decides the
 * overall kind.
 */
using Graft.Core.Diff.Normalization;
using Graft.Core.Model;

namespace Graft.Core.Diff;

/// <summary>Compares two parsed packages.</summary>
public sealed class AssetDiffer
{
    /// <summary>
    /// ChangedFields clears this bit from ObjectFlags before comparing, so toggling only this bit
    /// never counts as a header change.
    /// </summary>
    private const uint TransactionalFlag = 8;

    private readonly ModelNormalizer _normalizer;
    /// <summary>
    /// Supplies each top-level property's ChangeCategory and says which array properties are
    /// compared as unordered sets.
    /// </summary>
    private readonly PropertyCategories _categories;

    public AssetDiffer() : this(PropertyCategories.None)
    {
    }

    public AssetDiffer(PropertyCategories categories) : this(new ModelNormalizer(), categories)
    {
    }

    /// <summary>
    /// A null normalizer throws, while null categories fall back to PropertyCategories.None.
    /// </summary>
    public AssetDiffer(ModelNormalizer normalizer, PropertyCategories? categories = null)
    {
        ArgumentNullException.ThrowIfNull(normalizer);
        _normalizer = normalizer;
        _categories = categories ?? PropertyCategories.None;
    }

    public AssetDiff Diff(AssetPackage? oldPackage, AssetPackage? newPackage)
    {
        // The parameters are nullable, but null still throws ArgumentNullException.
        ArgumentNullException.ThrowIfNull(oldPackage);
        ArgumentNullException.ThrowIfNull(newPackage);

        // One of them not parsing means we have nothing true to say about the whole. Partial
        // results would compare what we could and leave the rest unexplained, implying the rest is
        // unchanged.
        if (oldPackage.Status == ParseStatus.Unparsed || newPackage.Status == ParseStatus.Unparsed)
        {
            // The reason is taken from the new package first and from the old one only as a
            // fallback, and it stays null if neither package has one.
            return new AssetDiff
            {
                Kind = DiffKind.Unparsed,
                UnparsedReason = newPackage.FailureReason ?? oldPackage.FailureReason,
            };
        }

        // Both sides are normalized before matching and comparing, so differences that
        // normalization removes never show up.
        var newExports = _normalizer.Normalize(newPackage).Exports;
        var (kept, recreated) = RecreatedExportMatcher.Match(
            _normalizer.Normalize(oldPackage).Exports, newExports);

        // DiffExport returns null for pairs with nothing to report, and OfType drops those nulls.
        // For example, one export with only Layout changes plus another with only EditorState
        // changes gives LayoutOnly.
        var exports = MatchExports(kept, newExports)
            .Select(pair => DiffExport(pair.Path, pair.Old, pair.New))
            .OfType<ExportDiff>()
            .OrderBy(e => e.Path.Value, StringComparer.Ordinal)
            .ToEquatableArray();

        // The highest-ranked change wins: content, then layout, then editor state. UnanalyzedOnly
        // means no export had any of those three.
        return new AssetDiff
        {
            Kind = exports.IsEmpty ? DiffKind.Identical
                : exports.Any(e => e.HasContentChanges) ? DiffKind.Changed
                : exports.Any(e => e.Has(ChangeCategory.Layout)) ? DiffKind.LayoutOnly
                : exports.Any(e => e.Has(ChangeCategory.EditorState)) ? DiffKind.EditorStateOnly
                : DiffKind.UnanalyzedOnly,
            Exports = exports,
            RecreatedExports = recreated,
        };
    }

    /// <summary>
    /// Yields old exports with their match or with null (removed), then the unmatched new exports
    /// (added), and never a pair where both are null. If old has two exports at path P and new has
    /// three, the first two pair up in order and the third is reported as added.
    /// </summary>
    private static IEnumerable<(ModelPath Path, AssetExport? Old, AssetExport? New)> MatchExports(
        EquatableArray<AssetExport> oldExports,
        EquatableArray<AssetExport> newExports)
    {
        // Greedy: pairs exports at the same path in the order they appear.
        var remaining = new Dictionary<string, Queue<AssetExport>>(StringComparer.Ordinal);
        // New exports are queued per path, keeping their order, so each Dequeue hands out the next
        // new export for that path.
        foreach (var e in newExports)
        {
            var path = ModelPath.ForExport(e).Value;
            if (!remaining.TryGetValue(path, out var q))
            {
                remaining[path] = q = new Queue<AssetExport>();
            }
            q.Enqueue(e);
        }

        foreach (var oldExport in oldExports)
        {
            var path = ModelPath.ForExport(oldExport);
            var match = remaining.TryGetValue(path.Value, out var q) && q.Count > 0 ? q.Dequeue() : null;
            yield return (path, oldExport, match);
        }

        // Whatever is left in the queues had no old export at the same path.
        foreach (var leftover in remaining.Values.SelectMany(q => q))
        {
            yield return (ModelPath.ForExport(leftover), null, leftover);
        }
    }

    /// <summary>Also returns <c>null</c> when nothing changed, which by this point means it contained no changes at all.</summary>
    private ExportDiff? DiffExport(ModelPath path, AssetExport? oldExport, AssetExport? newExport)
    {
        // Only one side can be null here; a missing old export means the export was added.
        if (oldExport is null || newExport is null)
        {
            return new ExportDiff
            {
                Path = path,
                Change = oldExport is null ? ChangeKind.Added : ChangeKind.Removed,
                Old = oldExport,
                New = newExport,
            };
        }

        // Equal exports have nothing to compare.
        if (oldExport == newExport)
        {
            return null;
        }

        var propertyChanges = new List<PropertyChange>();
        // Passing a null category lets each top-level property take its own category from
        // _categories.
        DiffProperties(path.Properties, oldExport.Properties, newExport.Properties, null, propertyChanges);

        var fields = ChangedFields(oldExport, newExport);
        // RawData and Status are not analyzed structurally, so any difference is only flagged.
        var dataChanged = oldExport.RawData != newExport.RawData
            || oldExport.Status != newExport.Status;
        var pinChanges = PinDiffer.Diff(path, oldExport.Pins, newExport.Pins);

        // Records can be unequal while nothing below differs. For example, if ObjectFlags go from
        // 9 to 1, only bit 8 changes, which masks away, so the result is null.
        if (propertyChanges.Count == 0 && fields.IsEmpty && !dataChanged && pinChanges.Count == 0)
        {
            return null;
        }

        return new ExportDiff
        {
            Path = path,
            Change = ChangeKind.Changed,
            Old = oldExport,
            New = newExport,
            Properties = propertyChanges.OrderBy(c => c.Path.Value, StringComparer.Ordinal).ToEquatableArray(),
            ChangedFields = fields,
            Pins = pinChanges.OrderBy(c => c.Path.Value, StringComparer.Ordinal).ToEquatableArray(),
            UnanalyzedDataChanged = dataChanged,
        };
    }

    /// <summary>
    /// Names the header fields that differ.
    ///
    /// The flags compare with the transactional bit masked out.
    /// </summary>
    private static EquatableArray<string> ChangedFields(AssetExport oldExport, AssetExport newExport)
    {
        var fields = new List<string>();
        if (oldExport.Class != newExport.Class) fields.Add(nameof(AssetExport.Class));
        if (oldExport.Super != newExport.Super) fields.Add(nameof(AssetExport.Super));
        if (oldExport.Template != newExport.Template) fields.Add(nameof(AssetExport.Template));
        // For example, 9 and 1 both become 1 after masking, so no change is recorded.
        if ((oldExport.ObjectFlags & ~TransactionalFlag) != (newExport.ObjectFlags & ~TransactionalFlag))
            fields.Add(nameof(AssetExport.ObjectFlags));
        return fields.ToEquatableArray();
    }

    /// <param name="category"><c>null</c> to take each property's own.</param>
    private void DiffProperties(ModelPath path, EquatableArray<AssetProperty> oldProperties,
        EquatableArray<AssetProperty> newProperties, ChangeCategory? category, List<PropertyChange> changes)
    {
        // Properties are keyed by name and array index. With duplicate keys in the new list,
        // TryAdd keeps the first and ignores the rest.
        var newByKey = new Dictionary<(string Name, int Index), AssetProperty>();
        foreach (var p in newProperties) newByKey.TryAdd((p.Name, p.ArrayIndex), p);

        foreach (var oldProperty in oldProperties)
        {
            var propertyPath = path.Member(oldProperty);
            // Nested calls pass the top-level category down, so struct fields and items inherit it
            // instead of looking up their own names.
            var propertyCategory = category ?? _categories.Of(oldProperty.Name);
            // Remove both finds the counterpart and consumes it, so whatever remains afterwards is
            // an addition. A second old property with the same key finds nothing and is reported
            // as removed.
            if (newByKey.Remove((oldProperty.Name, oldProperty.ArrayIndex), out var newProperty))
            {
                // Set comparison applies only at the top level and only when both values are
                // arrays, so reordering such a property is not a change.
                if (category is null
                    && _categories.IsUnordered(oldProperty.Name)
                    && oldProperty.Value is ArrayValue oldA
                    && newProperty.Value is ArrayValue newA)
                {
                    DiffSet(propertyPath, oldA.Items, newA.Items, propertyCategory, changes);
                    continue;
                }
                DiffValue(propertyPath, oldProperty.Value, newProperty.Value, propertyCategory, changes);
            }
            else
            {
                changes.Add(new PropertyChange(propertyPath, ChangeKind.Removed, oldProperty.Value, null, propertyCategory));
            }
        }

        // The enumeration order here does not matter, because DiffExport sorts the changes by
        // path.
        foreach (var added in newByKey.Values)
        {
            changes.Add(new PropertyChange(path.Member(added), ChangeKind.Added, null, added.Value,
                category ?? _categories.Of(added.Name)));
        }
    }

    private void DiffValue(ModelPath path, PropertyValue oldValue, PropertyValue newValue,
        ChangeCategory category, List<PropertyChange> changes)
    {
        // Equal values end the recursion early and record nothing.
        if (oldValue == newValue)
        {
            return;
        }

        switch (oldValue, newValue)
        {
            // Structs of different types fall through to the default case and are reported as one
            // whole-value change.
            case (StructValue oldStruct, StructValue newStruct) when oldStruct.StructType == newStruct.StructType:
                DiffProperties(path, oldStruct.Fields, newStruct.Fields, category, changes);
                break;
            case (ArrayValue oldArray, ArrayValue newArray):
                DiffArray(path, oldArray.Items, newArray.Items, category, changes);
                break;
            case (SetValue oldSet, SetValue newSet):
                DiffSet(path, oldSet.Items, newSet.Items, category, changes);
                break;
            case (MapValue oldMap, MapValue newMap):
                DiffMap(path, oldMap.Entries, newMap.Entries, category, changes);
                break;
            default:
                changes.Add(new PropertyChange(path, ChangeKind.Changed, oldValue, newValue, category));
                break;
        }
    }

    /// <summary>
    /// Compares items by position. For old [a,b,c] and new [a,x], index 1 is compared, index 2 is
    /// removed and nothing is added. Inserting an item at the front shifts every later index and
    /// reports each of them.
    /// </summary>
    private void DiffArray(ModelPath path, EquatableArray<PropertyValue> oldItems,
        EquatableArray<PropertyValue> newItems, ChangeCategory category, List<PropertyChange> changes)
    {
        var shared = Math.Min(oldItems.Count, newItems.Count);
        for (var i = 0; i < shared; i++)
        {
            DiffValue(path.Index(i), oldItems[i], newItems[i], category, changes);
        }
        for (var i = shared; i < oldItems.Count; i++)
        {
            changes.Add(new PropertyChange(path.Index(i), ChangeKind.Removed, oldItems[i], null, category));
        }
        for (var i = shared; i < newItems.Count; i++)
        {
            changes.Add(new PropertyChange(path.Index(i), ChangeKind.Added, null, newItems[i], category));
        }
    }

    /// <summary>
    /// Multiset semantics: each Remove consumes one equal occurrence. For old [a,a,b] and new
    /// [a,b,b], one a is removed and one b is added. A modified item shows up as a removal plus an
    /// addition, keyed by its value.
    /// </summary>
    private static void DiffSet(ModelPath path, EquatableArray<PropertyValue> oldItems,
        EquatableArray<PropertyValue> newItems, ChangeCategory category, List<PropertyChange> changes)
    {
        var remaining = newItems.ToList();
        foreach (var item in oldItems)
        {
            if (!remaining.Remove(item))
            {
                changes.Add(new PropertyChange(path.Key(item), ChangeKind.Removed, item, null, category));
            }
        }
        foreach (var item in remaining)
        {
            changes.Add(new PropertyChange(path.Key(item), ChangeKind.Added, null, item, category));
        }
    }

    /// <summary>
    /// Entries are matched by key equality, and with duplicate new keys the first one wins. Values
    /// under shared keys are compared recursively through DiffValue.
    /// </summary>
    private void DiffMap(ModelPath path, EquatableArray<MapEntry> oldEntries,
        EquatableArray<MapEntry> newEntries, ChangeCategory category, List<PropertyChange> changes)
    {
        var newByKey = new Dictionary<PropertyValue, PropertyValue>();
        foreach (var e in newEntries) newByKey.TryAdd(e.Key, e.Value);

        foreach (var old in oldEntries)
        {
            if (newByKey.Remove(old.Key, out var value))
            {
                DiffValue(path.Key(old.Key), old.Value, value, category, changes);
            }
            else
            {
                changes.Add(new PropertyChange(path.Key(old.Key), ChangeKind.Removed, old.Value, null, category));
            }
        }
        foreach (var (key, value) in newByKey)
        {
            changes.Add(new PropertyChange(path.Key(key), ChangeKind.Added, null, value, category));
        }
    }
}
