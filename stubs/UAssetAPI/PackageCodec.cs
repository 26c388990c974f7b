// Stand-in for the UAssetAPI library, written from its callers in 011_GraftModulesUnreal. This is
// the stand-in's own plain encoding of a package, little-endian:
//   header:  tag 0x9E2A83C1, LegacyFileVersion, LegacyUE3Version (unless the legacy version is -4),
//            FileVersionUE4, FileVersionUE5 (legacy version -8 and below), FileVersionLicenseeUE,
//            custom versions (count, then Guid + int32 each), saved-by engine version (u16 major,
//            minor, patch, u32 changelist, FString branch), u32 package flags (0x2000: unversioned
//            properties);
//   then:    name table (count, FStrings), imports, thumbnails (count or -1), export table (name,
//            class, outer, super, template, flags, kind 0 = properties / 1 = raw, offset, size),
//            and the export data. A name is (index, number), index -1 for none.
//   export data: tagged properties (name, type name, array index, body size, body) ended by the
//            name "None", then the export's extra bytes.
using System.Text;
using UAssetAPI.ExportTypes;
using UAssetAPI.PropertyTypes.Objects;
using UAssetAPI.UnrealTypes;

namespace UAssetAPI;

internal static class PackageCodec
{
    public const uint PackageTag = 0x9E2A83C1;
    private const uint UnversionedPropertiesFlag = 0x2000;

    public static void Read(UAsset asset, BinaryReader r)
    {
        if (r.ReadUInt32() != PackageTag)
        {
            throw new FormatException("The data does not start with the package tag.");
        }
        asset.LegacyFileVersion = r.ReadInt32();
        if (asset.LegacyFileVersion != -4)
        {
            r.ReadInt32();
        }
        asset.ObjectVersion = (ObjectVersion)r.ReadInt32();
        if (asset.LegacyFileVersion <= -8)
        {
            asset.ObjectVersionUE5 = (ObjectVersionUE5)r.ReadInt32();
        }
        asset.FileVersionLicenseeUE = r.ReadInt32();
        asset.CustomVersionContainer = Repeat(r, () => new CustomVersion(new Guid(r.ReadBytes(16)), r.ReadInt32()));
        asset.RecordedEngineVersion = new FEngineVersion
        {
            Major = r.ReadUInt16(), Minor = r.ReadUInt16(), Patch = r.ReadUInt16(), Changelist = r.ReadUInt32(),
            Branch = ReadFString(r) ?? new FString(string.Empty),
        };
        // Only the unversioned-properties bit of the flags word is kept, and Write puts back that
        // bit alone, so every other package flag is lost on a round trip; an Unreal package
        // summary stores and keeps the whole flags word.
        asset.HasUnversionedProperties = (r.ReadUInt32() & UnversionedPropertiesFlag) != 0;

        foreach (var name in Repeat(r, () => ReadFString(r) ?? new FString(string.Empty)))
        {
            asset.AddNameReference(name, forceAddDuplicates: true);
        }
        var codec = new PropertyCodec(asset, inlineNames: false);
        // PackageName and bImportOptional are always read here; UAssetAPI reads them only for the
        // object versions whose imports carry them.
        asset.Imports = Repeat(r, () => new Import(codec.ReadName(r), codec.ReadName(r), new FPackageIndex(r.ReadInt32()),
            codec.ReadName(r), false) { PackageName = codec.ReadName(r), bImportOptional = r.ReadBoolean() });
        var thumbnails = r.ReadInt32();
        asset.Thumbnails = thumbnails < 0 ? null : Enumerable.Range(0, thumbnails).ToDictionary(
            _ => ReadFString(r)?.Value ?? string.Empty,
            _ => new FObjectThumbnail { Width = r.ReadInt32(), Height = r.ReadInt32(), CompressedImageData = r.ReadBytes(Count(r)) });
        var table = Repeat(r, () => (Name: codec.ReadName(r), Class: r.ReadInt32(), Outer: r.ReadInt32(), Super: r.ReadInt32(),
            Template: r.ReadInt32(), Flags: r.ReadUInt32(), Kind: r.ReadByte(), Offset: r.ReadInt64(), Size: r.ReadInt64()));

        asset.Exports = table.Select(entry =>
        {
            r.BaseStream.Position = entry.Offset;
            var data = r.ReadBytes(checked((int)entry.Size));
            if (data.Length != entry.Size)
            {
                throw new EndOfStreamException("Export data runs past the end of the package.");
            }
            var export = entry.Kind == 0 ? ReadProperties(codec, data, entry.Offset) : new RawExport { Data = data };
            export.ObjectName = entry.Name;
            export.ClassIndex = new(entry.Class);
            export.OuterIndex = new(entry.Outer);
            export.SuperIndex = new(entry.Super);
            export.TemplateIndex = new(entry.Template);
            export.ObjectFlags = (EObjectFlags)entry.Flags;
            export.SerialOffset = entry.Offset;
            export.SerialSize = entry.Size;
            export.Asset = asset;
            return export;
        }).ToList();
    }

    /// <summary>Properties that do not read end as a raw export carrying the reason.</summary>
    private static Export ReadProperties(PropertyCodec codec, byte[] data, long offset)
    {
        using var body = new BinaryReader(new MemoryStream(data));
        try
        {
            var properties = codec.ReadList(body);
            return new NormalExport
            {
                Data = properties,
                PropertiesEndOffset = offset + body.BaseStream.Position,
                Extras = data[(int)body.BaseStream.Position..],
            };
        }
        catch (Exception exception) when (exception is FormatException or EndOfStreamException or ArgumentException)
        {
            return new RawExport { Data = data, ParseError = exception.Message };
        }
    }

    public static MemoryStream Write(UAsset asset)
    {
        var stream = new MemoryStream();
        using var w = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);
        var codec = new PropertyCodec(asset, inlineNames: false);
        w.Write(PackageTag);
        w.Write(asset.LegacyFileVersion);
        if (asset.LegacyFileVersion != -4)
        {
            w.Write(0);
        }
        w.Write((int)asset.ObjectVersion);
        if (asset.LegacyFileVersion <= -8)
        {
            w.Write((int)asset.ObjectVersionUE5);
        }
        w.Write(asset.FileVersionLicenseeUE);
        var customVersions = asset.CustomVersionContainer ?? [];
        w.Write(customVersions.Count);
        foreach (var version in customVersions)
        {
            w.Write(version.Key.ToByteArray());
            w.Write(version.Version);
        }
        var engine = asset.RecordedEngineVersion ?? new FEngineVersion();
        w.Write(engine.Major);
        w.Write(engine.Minor);
        w.Write(engine.Patch);
        w.Write(engine.Changelist);
        WriteFString(w, engine.Branch);
        w.Write(asset.HasUnversionedProperties ? UnversionedPropertiesFlag : 0u);

        var names = asset.GetNameMapIndexList();
        w.Write(names.Count);
        foreach (var name in names)
        {
            WriteFString(w, name);
        }
        w.Write(asset.Imports.Count);
        foreach (var import in asset.Imports)
        {
            codec.WriteName(w, import.ClassPackage);
            codec.WriteName(w, import.ClassName);
            w.Write(import.OuterIndex?.Index ?? 0);
            codec.WriteName(w, import.ObjectName);
            codec.WriteName(w, import.PackageName);
            w.Write(import.bImportOptional);
        }
        w.Write(asset.Thumbnails?.Count ?? -1);
        foreach (var (key, thumbnail) in asset.Thumbnails ?? [])
        {
            WriteFString(w, new FString(key));
            w.Write(thumbnail.Width);
            w.Write(thumbnail.Height);
            w.Write(thumbnail.CompressedImageData?.Length ?? 0);
            w.Write(thumbnail.CompressedImageData ?? []);
        }

        var bodies = asset.Exports.Select(export => ExportBody(codec, export)).ToList();
        // The table has a fixed size, so it is written once to find where the data starts and
        // again over itself with the real offsets.
        var tableStart = stream.Position;
        WriteExportTable(w, codec, asset.Exports, bodies, 0);
        var dataStart = stream.Position;
        stream.Position = tableStart;
        WriteExportTable(w, codec, asset.Exports, bodies, dataStart);
        foreach (var body in bodies)
        {
            w.Write(body);
        }
        w.Flush();
        stream.Position = 0;
        return stream;
    }

    private static byte[] ExportBody(PropertyCodec codec, Export export)
    {
        if (export is RawExport raw)
        {
            return raw.Data;
        }
        using var stream = new MemoryStream();
        using (var w = new BinaryWriter(stream))
        {
            if (export is NormalExport normal)
            {
                codec.WriteList(w, normal.Data);
                w.Write(normal.Extras);
            }
            else
            {
                codec.WriteList(w, []);
            }
        }
        return stream.ToArray();
    }

    private static void WriteExportTable(BinaryWriter w, PropertyCodec codec, List<Export> exports, List<byte[]> bodies, long offset)
    {
        w.Write(exports.Count);
        for (var i = 0; i < exports.Count; i++)
        {
            var export = exports[i];
            codec.WriteName(w, export.ObjectName);
            w.Write(export.ClassIndex?.Index ?? 0);
            w.Write(export.OuterIndex?.Index ?? 0);
            w.Write(export.SuperIndex?.Index ?? 0);
            w.Write(export.TemplateIndex?.Index ?? 0);
            w.Write((uint)export.ObjectFlags);
            w.Write((byte)(export is RawExport ? 1 : 0));
            w.Write(offset);
            w.Write((long)bodies[i].Length);
            offset += bodies[i].Length;
        }
    }

    /// <summary>A count, checked against the bytes left so a corrupt one fails before allocating.</summary>
    public static int Count(BinaryReader r)
    {
        var count = r.ReadInt32();
        return count < 0 || count > r.BaseStream.Length - r.BaseStream.Position
            ? throw new FormatException($"Impossible count {count}.")
            : count;
    }

    public static List<T> Repeat<T>(BinaryReader r, Func<T> read)
        => Enumerable.Range(0, Count(r)).Select(_ => read()).ToList();

    /// <summary>UE's string: int32 length with the terminator, positive for Latin-1, negative for UTF-16; 0 is empty.</summary>
    public static FString? ReadFString(BinaryReader r)
    {
        var length = r.ReadInt32();
        if (length == 0)
        {
            return new FString(string.Empty);
        }
        var wide = length < 0;
        var bytes = r.ReadBytes(checked(Math.Abs(length) * (wide ? 2 : 1)));
        if (bytes.Length != Math.Abs(length) * (wide ? 2 : 1))
        {
            throw new EndOfStreamException("A string runs past the end of the data.");
        }
        var text = wide ? Encoding.Unicode.GetString(bytes) : Encoding.Latin1.GetString(bytes);
        return new FString(text[..^1]);
    }

    public static void WriteFString(BinaryWriter w, FString? value)
    {
        var text = value?.Value ?? string.Empty;
        if (text.Length == 0)
        {
            w.Write(0);
        }
        else if (text.All(c => c <= 0xFF))
        {
            w.Write(text.Length + 1);
            w.Write(Encoding.Latin1.GetBytes(text + "\0"));
        }
        else
        {
            w.Write(-(text.Length + 1));
            w.Write(Encoding.Unicode.GetBytes(text + "\0"));
        }
    }
}

/// <summary>Reads and writes tagged properties, with names as indexes into the package's name table
/// or, for the text form, spelled out.</summary>
internal sealed class PropertyCodec(UAsset asset, bool inlineNames)
{
    private static readonly Dictionary<string, Type> Types = typeof(PropertyData).Assembly.GetTypes()
        .Where(t => t.IsSubclassOf(typeof(PropertyData)) && !t.IsAbstract && t != typeof(UnknownPropertyData))
        .ToDictionary(t => t.Name[..^"Data".Length]);

    public FName? ReadName(BinaryReader r)
    {
        if (inlineNames)
        {
            if (!r.ReadBoolean())
            {
                return null;
            }
            var text = PackageCodec.ReadFString(r)!.Value;
            return new FName(asset, text, r.ReadInt32())
            {
                IsDummy = !asset.GetNameMapIndexList().Any(n => n.Value == text),
            };
        }
        var index = r.ReadInt32();
        var number = r.ReadInt32();
        var names = asset.GetNameMapIndexList();
        return index == -1 ? null
            : index < 0 || index >= names.Count ? throw new FormatException($"Name index {index} is outside the name table.")
            : new FName(asset, names[index].Value, number);
    }

    public void WriteName(BinaryWriter w, FName? name)
    {
        if (inlineNames)
        {
            w.Write(name is not null);
            if (name is not null)
            {
                PackageCodec.WriteFString(w, name.Value);
                w.Write(name.Number);
            }
            return;
        }
        w.Write(name is null ? -1 : asset.AddNameReference(name.Value));
        w.Write(name?.Number ?? 0);
    }

    /// <summary>One tagged property, or null for the "None" that ends a list.</summary>
    public PropertyData? ReadTagged(BinaryReader r)
    {
        var name = ReadName(r);
        if (name?.ToString() == "None")
        {
            return null;
        }
        var type = ReadName(r)?.ToString() ?? throw new FormatException("A property without a type.");
        var arrayIndex = r.ReadInt32();
        var body = r.ReadBytes(PackageCodec.Count(r));
        var property = Types.TryGetValue(type, out var known)
            ? (PropertyData)Activator.CreateInstance(known)!
            : new UnknownPropertyData { SerializingPropertyType = new FString(type) };
        using var bodyReader = new BinaryReader(new MemoryStream(body));
        property.ReadBody(bodyReader, this);
        if (bodyReader.BaseStream.Position != body.Length)
        {
            throw new FormatException($"The {type} body of {name} has bytes left over.");
        }
        property.Name = name;
        property.ArrayIndex = arrayIndex;
        return property;
    }

    public void WriteTagged(BinaryWriter w, PropertyData property)
    {
        using var stream = new MemoryStream();
        using (var body = new BinaryWriter(stream))
        {
            property.WriteBody(body, this);
        }
        WriteName(w, property.Name);
        WriteName(w, new FName(asset, property.TypeName));
        var bytes = stream.ToArray();
        w.Write(property.ArrayIndex);
        w.Write(bytes.Length);
        w.Write(bytes);
    }

    public List<PropertyData> ReadList(BinaryReader r)
    {
        var list = new List<PropertyData>();
        while (ReadTagged(r) is { } property)
        {
            list.Add(property);
        }
        return list;
    }

    public void WriteList(BinaryWriter w, IEnumerable<PropertyData> properties)
    {
        foreach (var property in properties)
        {
            WriteTagged(w, property);
        }
        WriteName(w, new FName(asset, "None"));
    }

    public List<PropertyData> ReadItems(BinaryReader r)
        => PackageCodec.Repeat(r, () => ReadTagged(r) ?? throw new FormatException("A \"None\" item in a container."));

    public void WriteItems(BinaryWriter w, IReadOnlyCollection<PropertyData> items)
    {
        w.Write(items.Count);
        foreach (var item in items)
        {
            WriteTagged(w, item);
        }
    }
}
