/*
 * Puts each export's properties, and the fields of structs nested anywhere in property values,
 * into ordinal name order, then array index order. Values are walked recursively through arrays,
 * sets and map keys and values, but only struct fields are reordered, never array, set or map
 * items. Each level returns its input instance when nothing changed, so an unchanged package,
 * export or value keeps its reference identity.
 */
using Graft.Core.Model;
using System.Collections.Immutable;

namespace Graft.Core.Diff.Normalization;
public sealed class SortPropertiesRule : INormalizationRule {
    public AssetPackage Apply(AssetPackage package) {
        ArgumentNullException.ThrowIfNull(package);
        (EquatableArray<AssetExport> exports, bool changed) = MapItems(package.Exports, SortExport);
        return changed ? package with { Exports = exports } : package;
    }

    private static AssetExport SortExport(AssetExport export) {
        (EquatableArray<AssetProperty> properties, bool changed) = SortProperties(export.Properties);
        return changed ? export with { Properties = properties } : export;
    }

    private static (EquatableArray<AssetProperty> Properties, bool Changed) SortProperties(EquatableArray<AssetProperty> properties) {
        (EquatableArray<AssetProperty> normalized, bool changed) = MapItems(properties, NormalizeProperty);
        // The sorted check avoids allocating a new array, while the returned flag still reports
        // nested edits made by NormalizeProperty.
        if (IsSorted(normalized)) {
            return (normalized, changed);
        }

        // Example: properties (B,0),(A,1),(A,0) become (A,0),(A,1),(B,0); OrderBy is stable, so
        // entries with equal name and index keep their relative order.
        return (
            normalized.OrderBy(property => property.Name, StringComparer.Ordinal)
                .ThenBy(property => property.ArrayIndex)
                .ToEquatableArray(),
            true);
    }

    private static AssetProperty NormalizeProperty(AssetProperty property) {
        PropertyValue value = NormalizeValue(property.Value);
        return ReferenceEquals(value, property.Value) ? property : property with { Value = value };
    }

    private static PropertyValue NormalizeValue(PropertyValue value) => value switch {
        StructValue structValue => SortProperties(structValue.Fields) is (var fields, true)
            ? structValue with { Fields = fields }
            : structValue,
        ArrayValue arrayValue => MapItems(arrayValue.Items, NormalizeValue) is (var items, true) ? arrayValue with { Items = items } : arrayValue,
        SetValue setValue => MapItems(setValue.Items, NormalizeValue) is (var items, true) ? setValue with { Items = items } : setValue,
        MapValue mapValue => MapItems(mapValue.Entries, NormalizeEntry) is (var entries, true) ? mapValue with { Entries = entries } : mapValue,
        _ => value
    };

    private static MapEntry NormalizeEntry(MapEntry entry) {
        PropertyValue key = NormalizeValue(entry.Key);
        PropertyValue value = NormalizeValue(entry.Value);
        return ReferenceEquals(key, entry.Key) && ReferenceEquals(value, entry.Value) ? entry : new MapEntry(key, value);
    }

    private static bool IsSorted(EquatableArray<AssetProperty> properties) {
        for (int index = 1; index < properties.Count; index++) {
            if (Compare(properties[index - 1], properties[index]) > 0) {
                return false;
            }
        }

        return true;
    }

    private static int Compare(AssetProperty left, AssetProperty right) {
        int comparison = string.CompareOrdinal(left.Name, right.Name);
        return comparison != 0 ? comparison : left.ArrayIndex.CompareTo(right.ArrayIndex);
    }

    /// <summary>
    /// A builder is allocated only at the first item whose result is a different instance, and the
    /// untouched prefix is copied into it first. Example: for [a,b,c] where only b maps to b', the
    /// builder receives a, then b', then c. When no item changes, the original array comes back
    /// with Changed false.
    /// </summary>
    private static (EquatableArray<T> Items, bool Changed) MapItems<T>(EquatableArray<T> items, Func<T, T> map) where T : class, IEquatable<T> {
        ImmutableArray<T>.Builder? builder = null;
        for (int index = 0; index < items.Count; index++) {
            T normalized = map(items[index]);
            if (builder is null && !ReferenceEquals(normalized, items[index])) {
                builder = ImmutableArray.CreateBuilder<T>(items.Count);
                for (int copy = 0; copy < index; copy++) {
                    builder.Add(items[copy]);
                }
            }

            builder?.Add(normalized);
        }

        // MoveToImmutable needs the count to equal the capacity; once a builder exists, every
        // remaining item is added, so the count reaches items.Count.
        return builder is null ? (items, false) : (new EquatableArray<T>(builder.MoveToImmutable()), true);
    }
}
