using Graft.Core.Model;
using UAssetAPI;
using UAssetAPI.ExportTypes;
using UAssetAPI.UnrealTypes;

namespace Graft.Modules.Unreal.UAssetApi;

/// <summary>Builds the asset model from an already parsed UAsset.</summary>
internal sealed class PackageMapper
{
    /// <summary>Largest run of trailing zero bytes after an export's data that is treated as padding.</summary>
    public const int IgnoredZeroTail = 8;

    private readonly UAsset _asset;
    private readonly ReadOnlyMemory<byte> _content;
    private readonly ReferenceResolver _references;
    private readonly PropertyMapper _properties;
    private List<string>? _names;

    public PackageMapper(UAsset asset, ReadOnlyMemory<byte> content)
    {
        _asset = asset;
        _content = content;
        _references = new(asset);
        _properties = new(asset, _references);
    }

    /// <summary>
    /// Number of values in raw mode. A nonzero result means this file member contains data
    /// whose meaning the current module does not fully understand.
    /// </summary>
    public int RawValueCount => _properties.RawValueCount;
    public int UnreadPinTails { get; private set; }

    /// <summary>
    /// Builds the neutral model from a parsed UAsset.
    /// </summary>
    /// <param name="format">Format information calculated by the caller.</param>
    /// <param name="cancellationToken">Token used to stop very large packages.</param>
    /// <returns>Common representation of exports, imports, and properties.</returns>
    public AssetPackage Map(AssetFormatInfo format, CancellationToken cancellationToken)
    {
        EquatableArray<AssetImport> imports = _asset.Imports.Select(MapImport).ToEquatableArray();
        List<AssetExport> exports = new(_asset.Exports.Count);
        Dictionary<int, IReadOnlyList<RawPin>> pinRecords = new();

        for (int position = 0; position < _asset.Exports.Count; position++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The 1-based position is the same number that positive object indexes use for
            // exports, so links and pin records share one key space.
            exports.Add(MapExport(_asset.Exports[position], position + 1, pinRecords));
        }

        // Pin names are keyed by the owning node and the pin id, so a link target is looked
        // up on the node it points to.
        Dictionary<(int Export, Guid PinId), string> pinNames = new();
        foreach (KeyValuePair<int, IReadOnlyList<RawPin>> node in pinRecords)
        {
            int export = node.Key;
            foreach (RawPin pin in node.Value)
            {
                // TryAdd keeps the first name when a node repeats a pin id, so a duplicate does
                // not throw and later links resolve to the first pin.
                pinNames.TryAdd((export, pin.PinId), pin.Name);
            }
        }
        foreach (KeyValuePair<int, IReadOnlyList<RawPin>> node in pinRecords)
        {
            int export = node.Key;
            IReadOnlyList<RawPin> pins = node.Value;
            // Export positions are 1-based, matching the export index passed to MapExport, so slot
            // export - 1 holds that node's model. Pins replace the export only after every node's
            // pins are known, because a link may point to a node that comes later.
            exports[export - 1] = exports[export - 1] with
            {
                Pins = pins.Select(p => MapPin(p, pinNames)).ToEquatableArray()
            };
        }
        return new AssetPackage
        {
            Format = format,
            Imports = imports,
            Exports = exports.ToEquatableArray(),
        };
    }

    private GraphPin MapPin(RawPin pin, Dictionary<(int Export, Guid PinId), string> pinNames) =>
        new()
        {
            Name = pin.Name,
            Direction = pin.Direction,
            PinId = pin.PinId.ToString("D"),
            Category = pin.Type.Category,
            SubCategory = pin.Type.SubCategory,
            SubCategoryObject = Resolve(pin.Type.SubCategoryObject),
            ContainerType = (ContainerType)pin.Type.Container,
            ValueCategory = pin.Type.ValueCategory,
            ValueSubCategory = pin.Type.ValueSubCategory,
            ValueSubCategoryObject = Resolve(pin.Type.ValueSubCategoryObject),
            IsReference = pin.Type.IsReference,
            IsConst = pin.Type.IsConst,
            IsWeakPointer = pin.Type.IsWeakPointer,
            IsUObjectWrapper = pin.Type.IsUObjectWrapper,
            MemberParent = Resolve(pin.Type.MemberParent),
            MemberName = pin.Type.MemberName,
            DefaultValue = pin.DefaultValue,
            DefaultObject = Resolve(pin.DefaultObject),
            DefaultText = pin.DefaultText,
            LinkedTo = pin.Links.Select(l => new PinLink(Resolve(l.OwningNode),
                pinNames.TryGetValue(l, out string? name)
                    // A link can name a pin that is not in the record.
                    // Fall back to the UUID rather than losing the link.
                    ? name : "{" + l.PinId.ToString("D") + "}")).ToEquatableArray(),
            Flags = pin.Flags,
        };

    private ObjectReference Resolve(int index) => PinTypeMapper.Resolve(_references, index);

    /// <summary>Tells whether indexes can be resolved before changing names.</summary>
    /// <param name="node">Pin data read from a graph node.</param>
    /// <returns>True when no reference points outside the object table.</returns>
    private bool HasValidIndices(NodeTail node)
    {
        foreach (RawPin pin in node.Pins)
        {
            if (!IsTableIndex(pin.DefaultObject) ||
                !pin.Type.Indices.All(IsTableIndex) ||
                !pin.Links.All(l => IsExportIndex(l.OwningNode)))
            {
                return false;
            }
        }
        // A node with no user pins passes. Only the indexes in their types are checked, because
        // user pins carry no links or default object.
        return node.UserPins?.All(p => p.Type.Indices.All(IsTableIndex)) ?? true;
    }

    /// <summary>
    /// Zero counts as valid because it means no object. Negative values are imports counted from
    /// -1, so -1 is the first import and -Imports.Count is the last.
    /// </summary>
    private bool IsTableIndex(int index) =>
        index == 0 || IsExportIndex(index) || index < 0 && -index <= _asset.Imports.Count;

    private bool IsExportIndex(int index) => index > 0 && index <= _asset.Exports.Count;

    /// <summary>Exposes pins added by the user through a normal structured property list.</summary>
    /// <param name="pins">User pin metadata read from the file.</param>
    /// <returns>Property containing one entry for each pin.</returns>
    private AssetProperty UserPinsProperty(IReadOnlyList<RawUserPin> pins) =>
        new("UserDefinedPins", new ArrayValue(pins.Select(p => (PropertyValue)new StructValue("UserPinInfo",
        [
            new("PinName", ScalarValue.Name(p.Name)),
            new("PinType", PinTypeMapper.ToValue(p.Type, _references)),
            new("DesiredPinDirection", ScalarValue.Enum(
                p.Direction == PinDirection.Input ? "EGPD_Input" : "EGPD_Output")),
            new("PinDefaultValue", ScalarValue.String(p.DefaultValue)),
        ])).ToEquatableArray()));

    /// <summary>
    /// Class names are matched by ordinal prefix, suffix or substring, so a class is treated as a
    /// node only by its name.
    /// </summary>
    private static bool IsGraphNode(string className) =>
        className.StartsWith("K2Node", StringComparison.Ordinal) ||
        className.StartsWith("EdGraphNode", StringComparison.Ordinal) ||
        className.EndsWith("GraphNode", StringComparison.Ordinal) ||
        className.Contains("GraphNode_", StringComparison.Ordinal);

    private AssetImport MapImport(Import import, int position) => new()
    {
        ObjectName = import.ObjectName?.ToString() ?? string.Empty,
        ClassPackage = import.ClassPackage?.ToString() ?? string.Empty,
        ClassName = import.ClassName?.ToString() ?? string.Empty,
        Outer = _references.Resolve(import.OuterIndex),
    };

    private AssetExport MapExport(Export export, int index, Dictionary<int, IReadOnlyList<RawPin>> pinsByExport)
    {
        AssetExport model = new()
        {
            ObjectName = export.ObjectName?.ToString() ?? string.Empty,
            Class = _references.Resolve(export.ClassIndex),
            Outer = _references.Resolve(export.OuterIndex),
            Super = _references.Resolve(export.SuperIndex),
            Template = _references.Resolve(export.TemplateIndex),
            ObjectFlags = (uint)export.ObjectFlags,
        };

        // An export without parsed properties is kept whole as raw bytes.
        if (export is not NormalExport normal || normal.PropertiesEndOffset < 0)
        {
            // A parse error from the library is kept as the reason. Any other unparsed export gets
            // a generic message.
            string reason = export is RawExport raw && raw.ParseError is not null
                ? raw.ParseError : "The export was not parsed.";
            return model with
            {
                Status = ParseStatus.Unparsed,
                RawData = Bytes(export.SerialOffset, export.SerialSize).ToArray().ToEquatableArray(),
                FailureReason = reason,
            };
        }

        EquatableArray<AssetProperty> properties = _properties.MapProperties(normal.Data);
        // Trailing bytes run from the end of the properties to the end of the export. For example,
        // offset 1000 and size 200 with properties ending at 1150 give 50 bytes.
        ReadOnlySpan<byte> trailing = Bytes(normal.PropertiesEndOffset,
            export.SerialOffset + export.SerialSize - normal.PropertiesEndOffset);

        // A node stores the layout of its pins after its properties. When the layout is
        // understood, those pins are part of the semantic model.
        if (IsGraphNode(export.GetExportClassType()?.ToString() ?? string.Empty))
        {
            // The name list is built once, on the first graph node, and then reused for every
            // later node in the package.
            _names ??= _asset.GetNameMapIndexList().Select(n => n.Value).ToList();
            NodeTail? tail = PinTailParser.TryParse(trailing, _names, index);
            // Only take the layout when its indexes resolve. A name that merely looks like an
            // object index keeps the node as raw bytes rather than pins pointing nowhere.
            if (tail is not null && HasValidIndices(tail))
            {
                pinsByExport[index] = tail.Pins;
                // Only the bytes after the parsed layout stay as trailing data. Fully consumed pin
                // data then falls into the padding check below.
                trailing = trailing[tail.Consumed..];
                if (tail.UserPins is not null)
                {
                    // User pins become an ordinary property, so their changes show up alongside
                    // the other properties.
                    properties = [.. properties, UserPinsProperty(tail.UserPins)];
                }
            }
            else
            {
                // Count nodes whose pin layout could not be read.
                UnreadPinTails++;
            }
        }

        // A short run of zero bytes is padding. Anything else the properties did not explain is
        // data we do not model. Keeping it as raw bytes makes an edit of the object replace the
        // whole object instead of looking like it changed nothing.
        if (trailing.Length <= IgnoredZeroTail && !trailing.ContainsAnyExcept((byte)0))
        {
            return model with { Properties = properties };
        }
        AssetExport parsed = model with
        {
            Properties = properties,
            Status = ParseStatus.PartiallyParsed,
            RawData = trailing.ToArray().ToEquatableArray(),
        };
        return parsed with
        {
            FailureReason = string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"{trailing.Length} bytes of native {export.GetExportClassType()} data are kept as bytes."),
        };
    }

    private ReadOnlySpan<byte> Bytes(long offset, long length)
    {
        // Bounds are checked in long before slicing, so an export whose offset or size runs past
        // the file raises FormatException instead of an out-of-range slice.
        if (offset < 0 || length < 0 || offset + length > _content.Length)
        {
            throw new FormatException(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"Export data [{offset}, {offset + length}) is outside the file ({_content.Length} bytes)."));
        }
        // The casts cannot lose data here, because the check above keeps offset and offset +
        // length within a Memory length, which fits in an int.
        return _content.Span.Slice((int)offset, (int)length);
    }
}
