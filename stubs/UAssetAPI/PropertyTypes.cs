// Stand-in for the UAssetAPI library, written from its callers in 011_GraftModulesUnreal: the
// property-data types that the module's PropertyMapper maps, in the library's namespaces. Each
// reads and writes its own body; the tag around it is PropertyCodec's.
using UAssetAPI.UnrealTypes;

namespace UAssetAPI.PropertyTypes.Objects
{
    /// <summary>One tagged property. Its type name is the class name without "Data".</summary>
    public abstract class PropertyData
    {
        public FName? Name;
        public int ArrayIndex;

        internal virtual string TypeName => GetType().Name[..^"Data".Length];
        internal abstract void ReadBody(BinaryReader reader, PropertyCodec codec);
        internal abstract void WriteBody(BinaryWriter writer, PropertyCodec codec);
    }

    /// <summary>A property with one value.</summary>
    public abstract class PropertyData<T> : PropertyData
    {
        public T Value = default!;
    }

    public class BoolPropertyData : PropertyData<bool>
    {
        /// <summary>
        /// The value is one byte of the body here, so the tag's body size is 1; in Unreal's tagged
        /// format a bool's value sits in the tag itself and its body is empty.
        /// </summary>
        internal override void ReadBody(BinaryReader r, PropertyCodec c) => Value = r.ReadBoolean();
        internal override void WriteBody(BinaryWriter w, PropertyCodec c) => w.Write(Value);
    }

    public class Int8PropertyData : PropertyData<sbyte>
    {
        internal override void ReadBody(BinaryReader r, PropertyCodec c) => Value = r.ReadSByte();
        internal override void WriteBody(BinaryWriter w, PropertyCodec c) => w.Write(Value);
    }

    public class BytePropertyData : PropertyData<byte>
    {
        internal override void ReadBody(BinaryReader r, PropertyCodec c) => Value = r.ReadByte();
        internal override void WriteBody(BinaryWriter w, PropertyCodec c) => w.Write(Value);
    }

    public class Int16PropertyData : PropertyData<short>
    {
        internal override void ReadBody(BinaryReader r, PropertyCodec c) => Value = r.ReadInt16();
        internal override void WriteBody(BinaryWriter w, PropertyCodec c) => w.Write(Value);
    }

    public class UInt16PropertyData : PropertyData<ushort>
    {
        internal override void ReadBody(BinaryReader r, PropertyCodec c) => Value = r.ReadUInt16();
        internal override void WriteBody(BinaryWriter w, PropertyCodec c) => w.Write(Value);
    }

    public class IntPropertyData : PropertyData<int>
    {
        internal override void ReadBody(BinaryReader r, PropertyCodec c) => Value = r.ReadInt32();
        internal override void WriteBody(BinaryWriter w, PropertyCodec c) => w.Write(Value);
    }

    public class UInt32PropertyData : PropertyData<uint>
    {
        internal override void ReadBody(BinaryReader r, PropertyCodec c) => Value = r.ReadUInt32();
        internal override void WriteBody(BinaryWriter w, PropertyCodec c) => w.Write(Value);
    }

    public class Int64PropertyData : PropertyData<long>
    {
        internal override void ReadBody(BinaryReader r, PropertyCodec c) => Value = r.ReadInt64();
        internal override void WriteBody(BinaryWriter w, PropertyCodec c) => w.Write(Value);
    }

    public class UInt64PropertyData : PropertyData<ulong>
    {
        internal override void ReadBody(BinaryReader r, PropertyCodec c) => Value = r.ReadUInt64();
        internal override void WriteBody(BinaryWriter w, PropertyCodec c) => w.Write(Value);
    }

    public class FloatPropertyData : PropertyData<float>
    {
        internal override void ReadBody(BinaryReader r, PropertyCodec c) => Value = r.ReadSingle();
        internal override void WriteBody(BinaryWriter w, PropertyCodec c) => w.Write(Value);
    }

    public class DoublePropertyData : PropertyData<double>
    {
        internal override void ReadBody(BinaryReader r, PropertyCodec c) => Value = r.ReadDouble();
        internal override void WriteBody(BinaryWriter w, PropertyCodec c) => w.Write(Value);
    }

    public class StrPropertyData : PropertyData<FString?>
    {
        internal override void ReadBody(BinaryReader r, PropertyCodec c) => Value = PackageCodec.ReadFString(r);
        internal override void WriteBody(BinaryWriter w, PropertyCodec c) => PackageCodec.WriteFString(w, Value);
    }

    /// <summary>Localized text; the stand-in keeps only its source string.</summary>
    public class TextPropertyData : PropertyData<FString?>
    {
        internal override void ReadBody(BinaryReader r, PropertyCodec c) => Value = PackageCodec.ReadFString(r);
        internal override void WriteBody(BinaryWriter w, PropertyCodec c) => PackageCodec.WriteFString(w, Value);
    }

    /// <summary>A soft object path; the stand-in keeps it as one string.</summary>
    public class SoftObjectPropertyData : PropertyData<FString?>
    {
        internal override void ReadBody(BinaryReader r, PropertyCodec c) => Value = PackageCodec.ReadFString(r);
        internal override void WriteBody(BinaryWriter w, PropertyCodec c) => PackageCodec.WriteFString(w, Value);
    }

    public class NamePropertyData : PropertyData<FName?>
    {
        internal override void ReadBody(BinaryReader r, PropertyCodec c) => Value = c.ReadName(r);
        internal override void WriteBody(BinaryWriter w, PropertyCodec c) => c.WriteName(w, Value);
    }

    /// <summary>An enum value as a name (<c>Type::Value</c> or bare), with the enum's type.</summary>
    public class EnumPropertyData : PropertyData<FName?>
    {
        public FName? EnumType;

        internal override void ReadBody(BinaryReader r, PropertyCodec c)
        {
            EnumType = c.ReadName(r);
            Value = c.ReadName(r);
        }

        internal override void WriteBody(BinaryWriter w, PropertyCodec c)
        {
            c.WriteName(w, EnumType);
            c.WriteName(w, Value);
        }
    }

    public class ObjectPropertyData : PropertyData<FPackageIndex>
    {
        internal override void ReadBody(BinaryReader r, PropertyCodec c) => Value = new FPackageIndex(r.ReadInt32());
        internal override void WriteBody(BinaryWriter w, PropertyCodec c) => w.Write(Value?.Index ?? 0);
    }

    /// <summary>An array; each item is a whole tagged property.</summary>
    public class ArrayPropertyData : PropertyData<PropertyData[]>
    {
        public FName? ArrayType;

        internal override void ReadBody(BinaryReader r, PropertyCodec c)
        {
            ArrayType = c.ReadName(r);
            // Each item here carries its own name, type, array index and size; Unreal writes an
            // array's items as bare values after the count.
            Value = c.ReadItems(r).ToArray();
        }

        internal override void WriteBody(BinaryWriter w, PropertyCodec c)
        {
            c.WriteName(w, ArrayType);
            c.WriteItems(w, Value ?? []);
        }
    }

    public class SetPropertyData : ArrayPropertyData
    {
    }

    /// <summary>A map: keys and values at the same positions.</summary>
    public class MapPropertyData : PropertyData
    {
        /// <summary>
        /// Keys and values are two parallel lists here, matched by position; UAssetAPI's
        /// MapPropertyData holds the pairs as one ordered map in Value.
        /// </summary>
        public List<PropertyData> Keys = [];
        public List<PropertyData> Values = [];

        internal override void ReadBody(BinaryReader r, PropertyCodec c)
        {
            Keys = c.ReadItems(r);
            Values = c.ReadItems(r);
            if (Keys.Count != Values.Count)
            {
                throw new FormatException("A map with more keys than values.");
            }
        }

        internal override void WriteBody(BinaryWriter w, PropertyCodec c)
        {
            c.WriteItems(w, Keys);
            c.WriteItems(w, Values);
        }
    }

    /// <summary>A property of a type the reader does not know, kept as its body bytes.</summary>
    public class UnknownPropertyData : PropertyData<byte[]>
    {
        public FString? SerializingPropertyType;

        internal override string TypeName => SerializingPropertyType?.Value ?? "UnknownProperty";
        internal override void ReadBody(BinaryReader r, PropertyCodec c) => Value = r.ReadBytes((int)(r.BaseStream.Length - r.BaseStream.Position));
        internal override void WriteBody(BinaryWriter w, PropertyCodec c) => w.Write(Value ?? []);
    }
}

namespace UAssetAPI.PropertyTypes.Structs
{
    using UAssetAPI.PropertyTypes.Objects;

    /// <summary>A struct: its type and its fields, a tagged property list.</summary>
    public class StructPropertyData : PropertyData<List<PropertyData>>
    {
        public FName? StructType;

        internal override void ReadBody(BinaryReader r, PropertyCodec c)
        {
            StructType = c.ReadName(r);
            Value = c.ReadList(r);
        }

        internal override void WriteBody(BinaryWriter w, PropertyCodec c)
        {
            c.WriteName(w, StructType);
            c.WriteList(w, Value ?? []);
        }
    }
}
