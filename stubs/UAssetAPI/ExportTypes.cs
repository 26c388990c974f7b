// Stand-in for the UAssetAPI library, written from its callers in 011_GraftModulesUnreal: only the
// types and members they use, in the library's namespaces.
using UAssetAPI.PropertyTypes.Objects;
using UAssetAPI.UnrealTypes;

namespace UAssetAPI.ExportTypes;

/// <summary>An object of this package: its identity and where its data lies in the file.</summary>
public class Export
{
    public FName? ObjectName;
    public FPackageIndex ClassIndex = new();
    public FPackageIndex OuterIndex = new();
    public FPackageIndex SuperIndex = new();
    public FPackageIndex TemplateIndex = new();
    public EObjectFlags ObjectFlags;
    public long SerialOffset;
    public long SerialSize;

    /// <summary>The package the export was read from; null for one built in code.</summary>
    internal UAsset? Asset;

    /// <summary>The name of the export's class, or null when it has none or is not read from a package.</summary>
    public FName? GetExportClassType() => (Asset, ClassIndex.Index) switch
    {
        (null, _) or (_, 0) => null,
        (var asset, < 0 and var i) => asset.Imports[-i - 1].ObjectName,
        (var asset, var i) => asset.Exports[i - 1].ObjectName,
    };
}

/// <summary>An export whose tagged properties were read; <see cref="Extras"/> holds the bytes after them.</summary>
public class NormalExport : Export
{
    public List<PropertyData> Data = [];

    /// <summary>File offset where the properties end; below 0 when they were not read.</summary>
    public long PropertiesEndOffset;

    public byte[] Extras = [];
}

/// <summary>An export kept as bytes, with the reason when reading its properties failed.</summary>
public class RawExport : Export
{
    public byte[] Data = [];
    public string? ParseError;
}
