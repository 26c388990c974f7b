/*
 * Reads the serialized tail of a graph node into its pins and, optionally, a trailing list of
 * user-defined pins. It moves a single cursor through a byte span, reading little-endian integers,
 * GUIDs, name-table references, strings and nested text payloads. Every read goes through Take,
 * which throws FormatException when bytes run out, and the static entry points turn that exception
 * into null. A tail is parsed first without, then with, an extra int32 after base text, and the
 * first layout that parses wins. A standalone pin type is accepted only when it consumes the whole
 * input.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using Graft.Core.Model;

namespace Graft.Modules.Unreal.UAssetApi;

internal ref struct PinTailParser
{
    /// <summary>
    /// Counts read from the data must fall between zero and these bounds, so corrupt input fails
    /// before lists grow. MaxTextDepth limits how deeply text payloads can recurse.
    /// </summary>
    const int MaxPins = 0x1000;
    const int MaxLinks = 0x10000;
    const int MaxTextDepth = 8;

    readonly ReadOnlySpan<byte> _data;
    readonly IReadOnlyList<string> _names;
    /// <summary>
    /// When true, each history-0 text payload is followed by an int32 that is read and discarded.
    /// </summary>
    readonly bool _baseTextHasTrailingInt;
    /// <summary>
    /// Every read advances this cursor, and error messages report its value at the point of
    /// failure.
    /// </summary>
    int _position;

    PinTailParser(ReadOnlySpan<byte> data, IReadOnlyList<string> names, bool baseTextHasTrailingInt)
    {
        _data = data;
        _names = names;
        _baseTextHasTrailingInt = baseTextHasTrailingInt;
        _position = 0;
    }

    public static NodeTail? TryParse(ReadOnlySpan<byte> tail, IReadOnlyList<string> names, int ownerIndex)
        => TryParse(tail, names, ownerIndex, out _);

    public static NodeTail? TryParse(ReadOnlySpan<byte> tail, IReadOnlyList<string> names, int ownerIndex, out string? error)
    {
        // The layout without the extra u32 after base text is tried first.
        return TryParse(tail, names, ownerIndex, baseTextHasTrailingInt: false, out error)
            ?? TryParse(tail, names, ownerIndex, baseTextHasTrailingInt: true, out error);
    }

    static NodeTail? TryParse(ReadOnlySpan<byte> tail, IReadOnlyList<string> names, int ownerIndex,
        bool baseTextHasTrailingInt, out string? error)
    {
        var parser = new PinTailParser(tail, names, baseTextHasTrailingInt);
        error = null;
        try
        {
            var pins = parser.ReadPins(ownerIndex);
            // Offset just past the pin list, used as the end offset when no user-defined pins
            // follow.
            var userEnd = parser._position;
            var user = parser.TryReadUserDefinedPins();
            return new NodeTail(pins, user, user is null ? userEnd : parser._position);
        }
        catch (FormatException exception)
        {
            // For example, a read past the end at offset 120 yields "Unexpected end of the node
            // data. at byte 120".
            error = exception.Message + " at byte " + parser._position.ToString(CultureInfo.InvariantCulture);
            return null;
        }
    }

    public static RawPinType? TryReadPinType(ReadOnlySpan<byte> data, IReadOnlyList<string> names)
    {
        var parser = new PinTailParser(data, names, false);
        try
        {
            var type = parser.ReadPinType();
            // Trailing bytes reject the result, so a prefix that happens to parse is not taken as
            // the type.
            return parser._position == data.Length ? type : null;
        }
        catch (FormatException) { return null; }
    }

    // The user-defined pins that may follow the pin list. Anything that does not
    // parse to the end of the data leaves the position where it was.
    List<RawUserPin>? TryReadUserDefinedPins()
    {
        if (_position >= _data.Length) return null;
        var savedPosition = _position;
        try
        {
            var count = ReadCount(MaxPins);
            // Capacity is capped by the bytes left, so a large count cannot reserve more than the
            // data could hold; for example, a count of 4000 with 80 bytes left reserves 10.
            var pins = new List<RawUserPin>(Math.Min(count, Remaining / 8));
            for (var i = 0; i < count; i++)
            {
                var name = ReadName();
                var type = ReadPinType();
                var direction = ReadDirection();
                pins.Add(new RawUserPin(name, type, direction, ReadString()));
            }

            // Only a parse that ends exactly at the end of the data is kept; anything else falls
            // through and restores the position.
            if (_position == _data.Length) return pins;
        }
        catch (FormatException) { }
        _position = savedPosition;
        return null;
    }

    int Remaining => _data.Length - _position;

    List<RawPin> ReadPins(int ownerIndex)
    {
        var count = ReadCount(MaxPins);
        var pins = new List<RawPin>(Math.Min(count, Remaining / 4));
        for (var i = 0; i < count; i++)
        {
            var reference = ReadPinRef();
            // A null reference with flag 1 uses up one of the counted entries but produces no pin.
            if (reference is null) continue;
            if (reference.Value.Node != ownerIndex) throw new FormatException("A pin of another node in the owner's pin list.");
            pins.Add(ReadPinBody(ownerIndex, reference.Value.Pin));
        }
        return pins;
    }

    RawPin ReadPinBody(int ownerIndex, Guid pinId)
    {
        // The body repeats the owner index and GUID of the reference just read, so a mismatch
        // shows that the assumed layout is wrong.
        if (ReadInt32() != ownerIndex || ReadGuid() != pinId) throw new FormatException("Pin body does not repeat its reference.");
        var displayName = ReadName();
        // These values are read only to keep the cursor aligned with the following fields.
        ReadText(0);
        ReadInt32();
        ReadString();
        var direction = ReadDirection();
        var pinType = ReadPinType();
        var defaultValue = ReadString();
        ReadString(); // AutogeneratedDefaultValue
        var defaultObject = ReadInt32();
        var defaultText = ReadText(0);
        var linkCount = ReadCount(MaxLinks);
        var links = new List<(int, Guid)>(Math.Min(linkCount, Remaining / 4));
        // Null link references are dropped, and non-null links keep their node index and pin GUID.
        for (var i = 0; i < linkCount; i++) if (ReadPinRef() is { } link) links.Add(link);
        var subCount = ReadCount(MaxLinks);
        // Sub-pin references are consumed but not kept.
        for (var i = 0; i < subCount; i++) ReadPinRef();
        ReadPinRef(); // ParentPin
        ReadPinRef(); // ReferencePassThroughConnection
        ReadGuid(); // PersistentGuid
        var flags = ReadUInt32();
        return new RawPin(pinId, displayName, direction, pinType, defaultValue, defaultObject, defaultText, links, flags);
    }

    PinDirection ReadDirection() => ReadByte() switch
    {
        0 => PinDirection.Input,
        1 => PinDirection.Output,
        _ => throw new FormatException("Unknown pin direction."),
    };

    RawPinType ReadPinType()
    {
        var category = ReadName();
        var subCategory = ReadName();
        var subCategoryObject = ReadInt32();
        var container = ReadByte();
        // Container kinds run from 0 to 3, and only kind 3 carries the value-type block below.
        if (container > 3) throw new FormatException("Unknown pin container type.");
        string? valueCategory = null, valueSubCategory = null;
        var valueSubCategoryObject = 0;
        if (container == 3)
        {
            valueCategory = ReadName();
            valueSubCategory = ReadName();
            valueSubCategoryObject = ReadInt32();
            ReadBool();
            ReadBool();
            ReadBool();
        }

        var isReference = ReadBool();
        var isConst = ReadBool();
        var memberParent = ReadInt32();
        var memberName = ReadName();
        var memberGuid = ReadGuid();
        var weakPointer = ReadBool();
        var uObjectWrapper = ReadBool();
        ReadBool(); // bSerializeAsSinglePrecisionFloat
        return new RawPinType(category, subCategory, subCategoryObject, container, valueCategory, valueSubCategory,
            valueSubCategoryObject, isReference, weakPointer, memberParent, memberName, memberGuid, isConst, uObjectWrapper);
    }

    (int Node, Guid Pin)? ReadPinRef()
    {
        var nullFlag = ReadInt32();
        // Flag 0 is followed by a node index and a pin GUID, so a non-null reference takes 24
        // bytes in all.
        if (nullFlag == 1 /* nullptr node */) return null;
        if (nullFlag != 0) throw new FormatException("Pin reference null flag is not 0 or 1.");
        return (ReadInt32(), ReadGuid());
    }

    int ReadCount(int max)
    {
        var count = ReadInt32();
        if (count < 0 || count > max) throw new FormatException("Impossible element count.");
        return count;
    }

    bool ReadBool() => ReadInt32() switch { 0 => false, 1 => true, _ => throw new FormatException("Boolean is not 0 or 1.") };

    string ReadName()
    {
        var index = ReadInt32();
        var number = ReadInt32(); // 0 for none, else Number + 1
        if (index < 0 || index >= _names.Count || number < 0) throw new FormatException("Name index outside the name table.");
        // For example, index 5 naming "Foo" with a stored number of 3 gives "Foo_2", and a stored
        // number of 0 gives plain "Foo".
        return number == 0 ? _names[index] : _names[index] + "_" + (number - 1).ToString(CultureInfo.InvariantCulture);
    }

    string ReadString()
    {
        var length = ReadInt32();
        if (length == 0) return string.Empty;
        const int MaxLength = 0x3FFF_FFFF;
        if (length > 0)
        {
            var bytes = Take(length);
            if (bytes[^1] != 0) throw new FormatException("String is not NUL-terminated.");
            return Encoding.Latin1.GetString(bytes[..^1]);
        }
        // A negative length counts UTF-16 code units, including the NUL, and this bound keeps
        // -length * 2 from overflowing. For example, -3 reads 6 bytes and decodes 2 characters.
        if (length < -MaxLength) throw new FormatException("Impossible string length.");
        var wide = Take(-length * 2);
        if (wide[^1] != 0 || wide[^2] != 0) throw new FormatException("String is not NUL-terminated.");
        return Encoding.Unicode.GetString(wide[..^2]);
    }

    // Returns the visible text and consumes the whole FText payload.
    // History 10 nests another payload and has one extra byte.
    string ReadText(int depth)
    {
        if (depth > MaxTextDepth) throw new FormatException("Text nested too deep.");
        ReadInt32(); // Flags
        // The history byte is read as signed, so 0xFF becomes -1.
        var history = (sbyte)ReadByte();
        switch (history)
        {
            case -1:
                // A flag of 0 means no string follows, and the text is empty.
                return ReadBool() ? ReadString() : string.Empty;
            case 0:
                ReadString(); // Namespace
                ReadString(); // Key
                var text = ReadString();
                if (_baseTextHasTrailingInt) ReadInt32();
                return text;
            // Histories 1 and 3 carry keyed arguments, and the source pattern is returned rather
            // than a formatted result.
            case 1 or 3:
                var source = ReadText(depth + 1);
                var count = ReadCount(MaxLinks);
                for (var i = 0; i < count; i++)
                {
                    ReadString(); // argument key
                    SkipFormatArgument(depth + 1);
                }
                return source;
            case 2:
                var ordered = ReadText(depth + 1);
                var arguments = ReadCount(MaxLinks);
                for (var i = 0; i < arguments; i++) SkipFormatArgument(depth + 1);
                return ordered;
            case 10:
                var inner = ReadText(depth + 1);
                ReadByte();
                return inner;
            case 11:
                // For example, the name "Foo" and the string "Bar" give "Foo:Bar".
                return ReadName() + ":" + ReadString();
            default:
                throw new FormatException("Unsupported text history " + history.ToString(CultureInfo.InvariantCulture) + ".");
        }
    }

    void SkipFormatArgument(int depth)
    {
        // Argument kinds 0, 1 and 3 take 8 bytes, kind 2 takes 4, kind 4 nests another text
        // payload at the depth passed in, and kind 5 takes one byte.
        switch (ReadByte())
        {
            case 0 or 1 or 3: Take(8); break;
            case 2: Take(4); break;
            case 4: ReadText(depth); break;
            case 5: ReadByte(); break;
            default: throw new FormatException("Unknown text format argument kind.");
        }
    }

    Guid ReadGuid() => new(Take(16));
    byte ReadByte() => Take(1)[0];
    int ReadInt32() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));
    uint ReadUInt32() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));

    ReadOnlySpan<byte> Take(int length)
    {
        // The bound is checked by subtraction, so a huge length cannot overflow the comparison,
        // and a negative length is rejected.
        if (length < 0 || length > _data.Length - _position) throw new FormatException("Unexpected end of the node data.");
        var result = _data.Slice(_position, length);
        _position += length;
        return result;
    }
}
