using System.Collections;
using System.Linq;
using System.Reflection;
using Graft.Core.Diff;
using Graft.Core.Diff.Normalization;
using Graft.Core.Model;
using Graft.Core.Text;
using UAssetAPI;
using UAssetAPI.ExportTypes;
using UAssetAPI.PropertyTypes.Objects;
using UAssetAPI.PropertyTypes.Structs;
using UAssetAPI.UnrealTypes;

namespace Graft.Modules.Unreal.UAssetApi;

/// <summary>
/// Moves the edits resolution made to one side's package onto the same part of
/// the other, without re-serialising anyone's package from scratch — only the
/// exports that differ are touched, and everything not understood passes
/// through untouched.
///
/// <para>Matching is by name, not by position: they are two packages, and the
/// names are what every reference points by. Indexes do not travel with their
/// package, so every index a copied property carries is translated.</para>
/// </summary>
internal sealed class PackageTransfer
{
    private const uint TransactionalFlag = 0x0000_0008u;

    private readonly UAsset _ours;
    private readonly AssetPackage _ourModel;
    private readonly UAsset _theirs;
    private readonly AssetPackage _theirModel;
    private readonly Dictionary<string, int> _ourExportByPath = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _theirExportByPath = new(StringComparer.Ordinal);
    private readonly Dictionary<int, int> _importMap = [];

    public PackageTransfer(
        UAsset ours, AssetPackage ourModel,
        UAsset theirs, AssetPackage theirModel)
    {
        // The same normalising pass the differ compares both sides through.
        var normaliser = new ModelNormalizer();
        _ours = ours;
        _ourModel = normaliser.Normalize(ourModel);
        _theirs = theirs;
        _theirModel = normaliser.Normalize(theirModel);
        for (var i = 0; i < _ourModel.Exports.Count; i++)
        {
            // Exports are keyed by model path and numbered from 1, the way a positive
            // FPackageIndex counts them, so index 1 is Exports[0]. Where two exports share a path,
            // TryAdd keeps the first.
            _ourExportByPath.TryAdd(ModelPath.ForExport(_ourModel.Exports[i]).Value, i + 1);
        }

        for (var i = 0; i < _theirModel.Exports.Count; i++)
        {
            _theirExportByPath.TryAdd(ModelPath.ForExport(_theirModel.Exports[i]).Value, i + 1);
        }
    }

    /// <summary>
    /// Applies the property changes of the merged model to this side's package,
    /// copying properties from the other package where the resolution chose them.
    ///
    /// <para>Returns a message describing what could not be matched, or
    /// <c>null</c> when everything was applied. Any mismatch stops the whole
    /// operation, rather than writing a package that quietly disagrees with what
    /// was resolved.</para>
    /// </summary>
    public string? Apply(AssetPackage merged)
    {
        var mergedExports = new Dictionary<string, AssetExport>(StringComparer.Ordinal);
        foreach (var export in merged.Exports)
        {
            mergedExports.TryAdd(ModelPath.ForExport(export).Value, export);
        }

        // The merged model must have exactly the same set of export paths as this side. Adding or
        // removing exports is never carried over; only their property values are.
        if (mergedExports.Count != _ourExportByPath.Count
            || mergedExports.Keys.Any(key => !_ourExportByPath.ContainsKey(key)))
        {
            return Texts.Get("Readers.PackageTransfer.1");
        }

        foreach (var (path, index) in _ourExportByPath)
        {
            var ours = _ourModel.Exports[index - 1];
            var chosen = mergedExports[path];
            // The identity of an export; the transactional flag is ignored.
            if (chosen.Class != ours.Class
                || chosen.Outer != ours.Outer
                || chosen.Super != ours.Super
                || chosen.Template != ours.Template
                || (chosen.ObjectFlags & ~TransactionalFlag) != (ours.ObjectFlags & ~TransactionalFlag))
            {
                return Texts.Format("Readers.PackageTransfer.2", ours.ObjectName);
            }

            // Pins are compared without their ids.
            if (!chosen.Pins.Select(WithoutId).SequenceEqual(
                ours.Pins.Select(WithoutId)))
            {
                return Texts.Format("Readers.PackageTransfer.3", ours.ObjectName);
            }

            if (chosen.RawData != ours.RawData || chosen.Status != ours.Status)
            {
                return Texts.Format("Readers.PackageTransfer.4", ours.ObjectName);
            }

            // Export identity, pins, raw data and status have all been checked above, so the only
            // thing left that may differ is the property values.
            if (!Same(chosen.Properties, ours.Properties))
            {
                if (_ours.Exports[index - 1] is not NormalExport mine)
                {
                    return Texts.Format("Readers.PackageTransfer.5", ours.ObjectName);
                }

                // Index 0 means the other package has no export with this path. In that case there
                // is nothing to copy, and the stock list is empty.
                var theirIndex = _theirExportByPath.TryGetValue(path, out var theirsIndex)
                    ? theirsIndex : 0;
                var theirExport = theirIndex > 0 ? _theirs.Exports[theirIndex - 1] as NormalExport : null;
                var stock = theirIndex > 0 ? _theirModel.Exports[theirIndex - 1].Properties : [];

                if (ApplyList(ours.ObjectName, mine.Data, ours.Properties,
                    theirExport?.Data, stock, chosen.Properties) is { } failure)
                {
                    return failure;
                }
            }
        }

        return null;
    }

    // A property list, matched by name and array index, so entries line up
    // without renumbering anything.
    private string? ApplyList(
        string where,
        List<PropertyData> ourList,
        EquatableArray<AssetProperty> ours,
        List<PropertyData>? theirList,
        EquatableArray<AssetProperty> theirs,
        EquatableArray<AssetProperty> merged)
    {
        // Only the first entry for each key is used, so duplicate name and array-index pairs
        // collapse into one.
        var mine = ours.GroupBy(KeyOf).ToDictionary(g => g.Key, g => g.First().Value);
        var stock = theirs.GroupBy(KeyOf).ToDictionary(g => g.Key, g => g.First().Value);
        var chosen = merged.GroupBy(KeyOf).ToDictionary(g => g.Key, g => g.First().Value);

        foreach (var key in mine.Keys.Union(chosen.Keys).ToList())
        {
            var ourValue = mine.GetValueOrDefault(key);
            var newValue = chosen.GetValueOrDefault(key);
            // A key whose merged value equals this side's value is left untouched, so its bytes
            // stay exactly as they were.
            if (Equals(ourValue, newValue))
            {
                continue;
            }

            var index = ourList.FindIndex(p => KeyOf(p) == key);
            if (newValue is null)
            {
                // When newValue is null the key must come from `mine`, so the property is present
                // in ourList and index is not -1.
                ourList.RemoveAt(index);
                continue;
            }

            var theirProperty = theirList?.Find(p => KeyOf(p) == key);
            // When the chosen value is the other package's own, take that very
            // property.
            if (theirProperty is not null && Equals(stock.GetValueOrDefault(key), newValue))
            {
                var copy = Copy(theirProperty);
                if (index >= 0)
                {
                    ourList[index] = copy;
                }
                else
                {
                    ourList.Insert(InsertPosition(ourList, theirList!, key), copy);
                }

                continue;
            }

            // Otherwise a struct present on both sides merges field by field.
            if (index >= 0
                && ourList[index] is StructPropertyData mineStruct
                && mineStruct.Value is { } mineFields
                && theirProperty is StructPropertyData theirsStruct
                && theirsStruct.Value is { } theirsFields
                && ourValue is StructValue ourStruct
                && newValue is StructValue merging
                && stock.GetValueOrDefault(key) is StructValue theirsMerging
                && mineFields.Count == ourStruct.Fields.Count
                && theirsFields.Count == theirsMerging.Fields.Count)
            {
                if (ApplyList(where, mineFields, ourStruct.Fields,
                    theirsFields, theirsMerging.Fields, merging.Fields) is { } nested)
                {
                    return nested;
                }

                continue;
            }

            // A value that is neither this side's, nor the other side's, nor a struct that can be
            // merged field by field has no bytes it could be built from, so the transfer stops.
            return Texts.Format("Readers.PackageTransfer.6", where, key.Name);
        }

        return null;
    }

    // Where a property the model has introduced into a list goes: at the place
    // the other package has it, among properties both sides carry — so the
    // exporter's writing order stays the other side's.
    private static int InsertPosition(
        List<PropertyData> ourList, List<PropertyData> theirList, (string Name, int) key)
    {
        var theirIndex = theirList.FindIndex(p => KeyOf(p) == key);
        // The walk goes backwards from the donor's position to the nearest earlier property that
        // this list also holds. For example, if the other side has A, X, B and this side has A, B,
        // then X goes right after A, at position 1.
        for (var i = theirIndex - 1; i >= 0; i--)
        {
            var anchor = ourList.FindIndex(p => KeyOf(p) == KeyOf(theirList[i]));
            if (anchor >= 0)
            {
                return anchor + 1;
            }
        }

        // If no earlier property is shared, the new property is placed first in the list.
        return 0;
    }

    // ------------------------------------------------------------------
    // Donating a property, with the indexes it points at.
    // ------------------------------------------------------------------

    private PropertyData Copy(PropertyData property)
    {
        // The names the property refers to must exist in this package's name
        // table before it is read back into this package.
        foreach (var tracked in Walk(property).OfType<FName>())
        {
            if (tracked.Value is { } text)
            {
                _ours.AddNameReference(text, false, false);
            }
        }

        // The property is copied by writing it to JSON with the other package and reading it back
        // into this one, so the copy is detached from the other side's objects. Its names only
        // resolve here because the loop above has already added them to this name table.
        var copy = _ours.DeserializeJsonObject<PropertyData>(_theirs.SerializeJsonObject(property));

        foreach (var reference in Walk(copy))
        {
            if (reference is FName name)
            {
                // A dummy name could not be found in this package's name table, so the copy is
                // refused instead of being written with a name the package cannot hold.
                if (name.IsDummy)
                {
                    throw new TransferException(
                        Texts.Format("Readers.PackageTransfer.7", name));
                }

                continue;
            }

            if (reference is FPackageIndex index)
            {
                // Any index that cannot be matched makes MapIndex throw TransferException. This
                // abandons the copy, so no half-translated property is ever stored.
                index.Index = MapIndex(index.Index);
            }
        }

        return copy;
    }

    private int MapIndex(int theirIndex)
    {
        if (theirIndex == 0)
        {
            return 0;
        }

        if (theirIndex > 0)
        {
            // A positive index is an export of the other package, found again in this one by path.
            // An export that is missing here cannot be pointed at, so the transfer throws.
            var path = ModelPath.ForExport(_theirModel.Exports[theirIndex - 1]).Value;
            return _ourExportByPath.TryGetValue(path, out var mine)
                ? mine
                : throw new TransferException(Texts.Format("Readers.PackageTransfer.8", path));
        }

        if (_importMap.TryGetValue(theirIndex, out var mapped))
        {
            return mapped;
        }

        var import = _theirs.Imports[-theirIndex - 1];
        // An import's outer is translated first, so that its own lookup compares outers in this
        // package's numbering. A chain of outers is resolved from the top down.
        var outer = MapIndex(import.OuterIndex.Index);
        var mineIndex = _ours.Imports.FindIndex(i =>
            i.ObjectName!.ToString() == import.ObjectName!.ToString() &&
            i.ClassName!.ToString() == import.ClassName!.ToString() &&
            i.ClassPackage!.ToString() == import.ClassPackage!.ToString() &&
            i.OuterIndex.Index == outer);
        if (mineIndex < 0)
        {
            // An import this package lacks is appended to the end of the table. This leaves every
            // existing negative index pointing where it already did.
            _ours.Imports.Add(new Import(
                Name(import.ClassPackage), Name(import.ClassName),
                FPackageIndex.FromRawIndex(outer), Name(import.ObjectName),
                import.bImportOptional) { PackageName = Name(import.PackageName) });
            mineIndex = _ours.Imports.Count - 1;
        }

        // Import k is stored as -(k + 1), so the first import, Imports[0], becomes -1. The result
        // is cached, so every later reference to the same import reuses the same entry and never
        // adds a second one.
        return _importMap[theirIndex] = -(mineIndex + 1);
    }

    // A name as this package carries it: the other side's text and number,
    // bound to this side's own name table.
    private FName? Name(FName? theirs)
    {
        if (theirs?.Value is null)
        {
            return null;
        }

        _ours.AddNameReference(theirs.Value, false, false);
        return new FName(_ours, theirs.Value.Value, theirs.Number);
    }

    /// <summary>
    /// A pin id may differ between packages for the same pin, so ids are cleared before pins are
    /// compared.
    /// </summary>
    private static GraphPin WithoutId(GraphPin pin) => pin with { PinId = string.Empty };

    private static bool Same(EquatableArray<AssetProperty> left, EquatableArray<AssetProperty> right)
        => left.Count == right.Count
            && left.OrderBy(KeyOf).SequenceEqual(right.OrderBy(KeyOf));

    // ArrayIndex belongs to the identity: properties sharing a name are told
    // apart by it.
    private static (string Name, int ArrayIndex) KeyOf(AssetProperty property) => (property.Name, property.ArrayIndex);
    private static (string Name, int ArrayIndex) KeyOf(PropertyData property)
        => (property.Name?.ToString() ?? string.Empty, property.ArrayIndex);

    /// <summary>
    /// Every object reachable from a value: the items of collections and the
    /// fields of UAssetAPI's own types, each visited once.
    /// </summary>
    private static IEnumerable<object> Walk(object root)
    {
        var visited = new HashSet<object>(ReferenceEqualityComparer.Instance);
        var pending = new Stack<object>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            var node = pending.Pop();
            if (!visited.Add(node))
            {
                continue;
            }

            yield return node;
            // FName, FString and name maps are not walked into. Following a name's back-reference
            // to its package would reach the whole asset.
            if (node is FName or FString or INameMap)
            {
                // Leaves.
                continue;
            }

            switch (node)
            {
                case IEnumerable items when node is not string:
                    foreach (var item in items)
                    {
                        if (IsComposite(item))
                        {
                            pending.Push(item);
                        }
                    }

                    break;
                default:
                    // UAssetAPI's own types only.
                    if (node.GetType().Namespace?.StartsWith("UAssetAPI", StringComparison.Ordinal) != true)
                    {
                        break;
                    }

                    // Fields are read one declared type at a time up the base chain, because
                    // private fields of base classes are not returned through a derived type.
                    for (var type = node.GetType(); type is not null && type != typeof(object);
                        type = type.BaseType)
                    {
                        const BindingFlags declaredFields = BindingFlags.Instance | BindingFlags.Public
                            | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                        foreach (var field in type.GetFields(declaredFields))
                        {
                            if (IsComposite(field.GetValue(node)))
                            {
                                pending.Push(field.GetValue(node)!);
                            }
                        }
                    }

                    break;
            }
        }
    }

    private static bool IsComposite(object? value)
        // Primitives, enums, strings and arrays of primitives or enums hold no
        // references worth walking.
        => value is not null and not string and not Enum
            && value.GetType() is {} type
            && !type.IsPrimitive
            && !type.IsEnum
            && value is not decimal
            && (type.GetElementType() is not { } element || (!element.IsPrimitive && !element.IsEnum));
}
