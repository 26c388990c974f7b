// Stand-in for the UAssetAPI library, written from its callers in 011_GraftModulesUnreal: only the
// types and members they use, in the library's namespaces. It reads and writes its own plain
// encoding of a package (see PackageCodec), whose first bytes are the package header fields.
using System.Text.Json;
using UAssetAPI.ExportTypes;
using UAssetAPI.UnrealTypes;

namespace UAssetAPI;

/// <summary>A package's name table.</summary>
public interface INameMap
{
    IReadOnlyList<FString> GetNameMapIndexList();

    /// <summary>Adds the name unless the table holds it already; returns its index.</summary>
    int AddNameReference(FString name, bool forceAddDuplicates = false, bool customCasing = false);
}

/// <summary>How a package is loaded; the stand-in loads every package whole.</summary>
[Flags]
public enum CustomSerializationFlags
{
    None = 0,
    SkipPreloadDependencyLoading = 4,
}

/// <summary>Per-game format quirks; the stand-in knows none.</summary>
public enum GameSpecificOverride
{
    None = 0,
}

/// <summary>Property mappings for unversioned packages; the stand-in needs none.</summary>
public class Usmap
{
}

/// <summary>A custom serialization version of a package: its key and number.</summary>
public class CustomVersion(Guid key, int version)
{
    public Guid Key = key;
    public int Version = version;
}

/// <summary>An object of another package that this package refers to.</summary>
public class Import(FName? classPackage, FName? className, FPackageIndex outerIndex, FName? objectName, bool importOptional)
{
    public FName? ClassPackage = classPackage;
    public FName? ClassName = className;
    public FPackageIndex OuterIndex = outerIndex;
    public FName? ObjectName = objectName;
    public FName? PackageName;
    public bool bImportOptional = importOptional;
}

/// <summary>Reads a package's bytes for <see cref="UAsset"/>.</summary>
public class AssetBinaryReader(Stream stream, UAsset? asset) : BinaryReader(stream)
{
    public UAsset? Asset = asset;
}

/// <summary>One package: header, name table, imports, exports and thumbnails.</summary>
public class UAsset : INameMap
{
    public int LegacyFileVersion;
    public ObjectVersion ObjectVersion;
    public ObjectVersionUE5 ObjectVersionUE5;
    public int FileVersionLicenseeUE;
    public List<CustomVersion>? CustomVersionContainer;
    public FEngineVersion RecordedEngineVersion = new();
    public bool HasUnversionedProperties;
    public List<Import> Imports = [];
    public List<Export> Exports = [];
    public Dictionary<string, FObjectThumbnail>? Thumbnails;
    private readonly List<FString> _names = [];

    /// <summary>An empty package, to be filled and written with <see cref="WriteData"/>.</summary>
    public UAsset()
    {
    }

    /// <summary>Reads a whole package from the reader; only the reader is used by the stand-in.</summary>
    public UAsset(AssetBinaryReader reader, EngineVersion engineVersion, Usmap? mappings, bool useSeparateBulkDataFiles,
        CustomSerializationFlags customSerializationFlags, GameSpecificOverride gameSpecificOverride)
    {
        ArgumentNullException.ThrowIfNull(reader);
        PackageCodec.Read(this, reader);
    }

    public IReadOnlyList<FString> GetNameMapIndexList() => _names;

    public int AddNameReference(FString name, bool forceAddDuplicates = false, bool customCasing = false)
    {
        ArgumentNullException.ThrowIfNull(name);
        var index = forceAddDuplicates ? -1 : _names.FindIndex(n => n.Value == name.Value);
        if (index >= 0)
        {
            return index;
        }
        _names.Add(name);
        return _names.Count - 1;
    }

    /// <summary>Writes the package; every name it uses is added to the name table.</summary>
    public MemoryStream WriteData()
    {
        // The first pass adds the names the package uses, so the second writes a complete table.
        PackageCodec.Write(this);
        return PackageCodec.Write(this);
    }

    /// <summary>A property as text: the stand-in's own encoding with its names spelled out.</summary>
    public string SerializeJsonObject(object value)
    {
        if (value is not PropertyTypes.Objects.PropertyData property)
        {
            throw new NotSupportedException("The stand-in serializes property data only.");
        }
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream))
        {
            new PropertyCodec(this, inlineNames: true).WriteTagged(writer, property);
        }
        return JsonSerializer.Serialize(Convert.ToBase64String(stream.ToArray()));
    }

    /// <summary>Reads a property written by <see cref="SerializeJsonObject"/> into this package;
    /// a name this package's table lacks comes back as a dummy.</summary>
    public T DeserializeJsonObject<T>(string json)
    {
        var bytes = Convert.FromBase64String(JsonSerializer.Deserialize<string>(json) ?? string.Empty);
        using var reader = new BinaryReader(new MemoryStream(bytes));
        return (T)(object)(new PropertyCodec(this, inlineNames: true).ReadTagged(reader)
            ?? throw new FormatException("No property in the text."));
    }
}
