// Stand-in for the UAssetAPI library, written from its callers in 011_GraftModulesUnreal: only the
// types and members they use, in the library's namespaces.
namespace UAssetAPI.UnrealTypes;

/// <summary>The engine version a package is loaded as; the stand-in only knows "work it out".</summary>
public enum EngineVersion
{
    UNKNOWN = 0,
}

/// <summary>A UE4 object (file) version; any number casts to it.</summary>
public enum ObjectVersion
{
    UNKNOWN = 0,
}

/// <summary>A UE5 object (file) version; any number casts to it.</summary>
public enum ObjectVersionUE5
{
    UNKNOWN = 0,
}

/// <summary>Object flags of an export; any bit pattern casts to it.</summary>
[Flags]
public enum EObjectFlags : uint
{
    RF_NoFlags = 0,
}

/// <summary>A string as the package stores it.</summary>
public class FString(string value)
{
    public string Value = value;

    public override string ToString() => Value;
}

/// <summary>
/// A name: text plus number, bound to the name table of a package. Number 0 is no suffix, n is
/// "_{n-1}".
/// </summary>
public class FName(INameMap asset, string value, int number = 0)
{
    public INameMap Asset = asset;
    public FString Value = new(value);
    public int Number = number;

    /// <summary>True for a name that was read where the package's name table lacks it.</summary>
    public bool IsDummy;

    public override string ToString() => Number == 0 ? Value.Value : $"{Value.Value}_{Number - 1}";
}

/// <summary>An object index: 0 is null, -1 the first import, 1 the first export.</summary>
public class FPackageIndex(int index = 0)
{
    public int Index = index;

    public static FPackageIndex FromRawIndex(int index) => new(index);

    public bool IsNull() => Index == 0;

    public bool IsImport() => Index < 0;
}

/// <summary>The engine version that saved a package.</summary>
public class FEngineVersion
{
    public ushort Major;
    public ushort Minor;
    public ushort Patch;
    public uint Changelist;
    public FString Branch = new(string.Empty);
}

/// <summary>A stored thumbnail: its size and its compressed image bytes.</summary>
public class FObjectThumbnail
{
    public int Width;
    public int Height;
    public byte[]? CompressedImageData;
}
