using Graft.Core.Model;
using UAssetAPI;
using UAssetAPI.ExportTypes;
using UAssetAPI.UnrealTypes;

namespace Graft.Modules.Unreal.UAssetApi;

/// <summary>
/// Turns a raw object index into a name that survives the file it came from.
///
/// Indices are meaningless on their own - import -3 in one asset need not be import -3
/// in another - so everything after ingest is compared by these paths instead.
/// </summary>
internal sealed class ReferenceResolver(UAsset asset)
{
    // Guards against a corrupt table looping forever; a reference 256 objects deep is
    // far outside anything an editor produces.
    private const int MaxDepth = 256;

    private readonly Dictionary<int, ObjectReference> _cache = new();

    public ObjectReference Resolve(FPackageIndex index)
    {
        if (index is null || index.IsNull())
        {
            return ObjectReference.Null;
        }
        if (_cache.TryGetValue(index.Index, out var hit))
        {
            return hit;
        }

        var path = new List<string>();
        var current = index;
        while (!current.IsNull())
        {
            // Checked before adding, so a path holds at most MaxDepth names.
            if (path.Count == MaxDepth)
            {
                throw new FormatException($"Outer chain of object index {index.Index} is longer than {MaxDepth} (cycle?).");
            }
            if (current.IsImport())
            {
                var import = Import(current.Index);
                path.Add(import.ObjectName.ToString());
                // A missing outer counts as index 0, which ends the walk at the package root.
                current = import.OuterIndex ?? new FPackageIndex(0);
            }
            else
            {
                var export = Export(current.Index);
                path.Add(export.ObjectName.ToString());
                current = export.OuterIndex ?? new FPackageIndex(0);
            }
        }
        path.Reverse(); // accumulated innermost-first

        // Import or export follows the starting index, not the outermost object in the chain.
        var resolved = index.IsImport()
            ? ObjectReference.Import(path.ToArray())
            : ObjectReference.Export(path.ToArray());

        // Imports are negative and exports positive, so one dictionary keyed by the raw index
        // keeps them apart.
        _cache[index.Index] = resolved;
        return resolved;
    }

    private Import Import(int index)
    {
        // Imports count down from -1, so -1 is slot 0 and -3 is slot 2.
        var at = -index - 1;
        if (at >= asset.Imports.Count)
        {
            throw new FormatException($"Import index {index} is outside the import table ({asset.Imports.Count} entries).");
        }
        return asset.Imports[at];
    }

    private Export Export(int index)
    {
        // Export indices are 1-based and positive, unlike imports
        var at = index - 1;
        // Export 1 is slot 0, so an asset with 4 exports accepts 1 through 4.
        if (at >= asset.Exports.Count)
        {
            throw new FormatException($"Export index {index} is outside the export table ({asset.Exports.Count} entries).");
        }
        return asset.Exports[at];
    }
}
