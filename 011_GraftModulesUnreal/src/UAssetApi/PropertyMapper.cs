using Graft.Core.Model;
using UAssetAPI;
using UAssetAPI.PropertyTypes.Objects;
using UAssetAPI.PropertyTypes.Structs;

namespace Graft.Modules.Unreal.UAssetApi;

/// <summary>
/// Turns UAssetAPI's property data into the model's property values. A property of a kind the
/// model has no value for is kept as a <see cref="RawValue"/> and counted in
/// <see cref="RawValueCount"/>.
/// </summary>
internal sealed class PropertyMapper
{
    private readonly ReferenceResolver _references;

    public PropertyMapper(UAsset asset, ReferenceResolver references)
    {
        ArgumentNullException.ThrowIfNull(asset);
        ArgumentNullException.ThrowIfNull(references);
        _references = references;
    }

    /// <summary>Values kept as raw bytes so far, over every list this mapper has mapped.</summary>
    public int RawValueCount { get; private set; }

    public EquatableArray<AssetProperty> MapProperties(List<PropertyData> properties)
        => properties.Select(p => new AssetProperty(p.Name?.ToString() ?? string.Empty, MapValue(p), p.ArrayIndex))
            .ToEquatableArray();

    private PropertyValue MapValue(PropertyData property) => property switch
    {
        BoolPropertyData p => ScalarValue.Bool(p.Value),
        Int8PropertyData p => ScalarValue.Int8(p.Value),
        BytePropertyData p => ScalarValue.UInt8(p.Value),
        Int16PropertyData p => ScalarValue.Int16(p.Value),
        UInt16PropertyData p => ScalarValue.UInt16(p.Value),
        IntPropertyData p => ScalarValue.Int32(p.Value),
        UInt32PropertyData p => ScalarValue.UInt32(p.Value),
        Int64PropertyData p => ScalarValue.Int64(p.Value),
        UInt64PropertyData p => ScalarValue.UInt64(p.Value),
        FloatPropertyData p => ScalarValue.Float(p.Value),
        DoublePropertyData p => ScalarValue.Double(p.Value),
        StrPropertyData p => ScalarValue.String(p.Value?.Value ?? string.Empty),
        NamePropertyData p => ScalarValue.Name(p.Value?.ToString() ?? string.Empty),
        TextPropertyData p => ScalarValue.Text(p.Value?.Value ?? string.Empty),
        // The model writes an enum value bare: "EType::Value" becomes "Value".
        EnumPropertyData p => ScalarValue.Enum(BareEnumName(p.Value?.ToString() ?? string.Empty)),
        SoftObjectPropertyData p => ScalarValue.SoftObjectPath(p.Value?.Value ?? string.Empty),
        ObjectPropertyData p => new ObjectValue(_references.Resolve(p.Value)),
        StructPropertyData p => new StructValue(p.StructType?.ToString() ?? string.Empty, MapProperties(p.Value ?? [])),
        // Set before array: a set is an array to UAssetAPI.
        SetPropertyData p => new SetValue(MapItems(p.Value)),
        ArrayPropertyData p => new ArrayValue(MapItems(p.Value)),
        MapPropertyData p => new MapValue(p.Keys.Zip(p.Values, (k, v) => new MapEntry(MapValue(k), MapValue(v))).ToEquatableArray()),
        UnknownPropertyData p => Raw(p.SerializingPropertyType?.Value, p.Value),
        _ => Raw(property.GetType().Name, null),
    };

    private EquatableArray<PropertyValue> MapItems(PropertyData[]? items)
        => (items ?? []).Select(MapValue).ToEquatableArray();

    private RawValue Raw(string? typeName, byte[]? data)
    {
        RawValueCount++;
        return new RawValue(typeName ?? string.Empty, (data ?? []).ToEquatableArray());
    }

    private static string BareEnumName(string value)
    {
        var separator = value.LastIndexOf("::", StringComparison.Ordinal);
        return separator < 0 ? value : value[(separator + 2)..];
    }
}
