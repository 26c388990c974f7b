/*
 * Turns a core PropertyValue tree into ValueDto records by recursion: Map dispatches on the
 * concrete variant and descends into struct fields, array and set items, and map keys and values.
 * Object references go through MapReference and scalars through ScalarNode. Raw values report only
 * their type name and byte count. Unknown variants or scalar CLR types throw ArgumentException.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Graft.Core.Model;

namespace Graft.Application.Reports;

public static class ValueDtoMapper
{
    public static ValueDto Map(PropertyValue value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Object values keep only their reference, so they get the same "object" shape as
        // MapReference. A null nested value throws when the recursive call checks its argument.
        return value switch
        {
            ScalarValue scalar => new ValueDto { Kind = KindName(scalar.Kind), Value = ScalarNode(scalar) },
            ObjectValue obj => MapReference(obj.Reference),
            StructValue structValue => new ValueDto
            {
                Kind = "struct",
                Type = structValue.StructType,
                Fields = structValue.Fields.Select(f => new FieldDto(f.Name, f.ArrayIndex, Map(f.Value))).ToList(),
            },
            ArrayValue array => new ValueDto { Kind = "array", Items = array.Items.Select(Map).ToList() },
            SetValue set => new ValueDto { Kind = "set", Items = set.Items.Select(Map).ToList() },
            MapValue map => new ValueDto
            {
                Kind = "map",
                Entries = map.Entries.Select(e => new MapEntryDto(Map(e.Key), Map(e.Value))).ToList(),
            },
            RawValue raw => new ValueDto { Kind = "raw", Type = raw.TypeName, Bytes = raw.Data.Count },
            _ => throw new ArgumentException("Unknown property value variant: " + value.GetType().Name, nameof(value)),
        };
    }

    public static ValueDto MapReference(ObjectReference reference)
    {
        ArgumentNullException.ThrowIfNull(reference);
        // The reference kind's enum name is camel-cased, so a name like AbcDef becomes "abcDef".
        return new ValueDto
        {
            Kind = "object",
            Reference = JsonNamingPolicy.CamelCase.ConvertName(reference.Kind.ToString()),
            Names = reference.Names.ToList()
        };
    }

    /// <summary>
    /// SoftObjectPath is special-cased to keep its camel case. Every other kind is lowercased
    /// whole, which would turn it into "softobjectpath".
    /// </summary>
    public static string KindName(ScalarKind kind) =>
        kind == ScalarKind.SoftObjectPath ? "softObjectPath" : kind.ToString().ToLowerInvariant();

    /// <summary>
    /// Integral types keep their exact CLR width. NaN and infinities cannot be JSON numbers, so
    /// they become invariant strings such as "NaN". The finite guards must come before the
    /// unguarded float and double arms.
    /// </summary>
    private static JsonValue ScalarNode(ScalarValue scalar) =>
        scalar.Value switch
        {
            bool b => JsonValue.Create(b),
            sbyte i => JsonValue.Create(i),
            byte i => JsonValue.Create(i),
            short i => JsonValue.Create(i),
            ushort i => JsonValue.Create(i),
            int i => JsonValue.Create(i),
            uint i => JsonValue.Create(i),
            long i => JsonValue.Create(i),
            ulong i => JsonValue.Create(i),
            float f when float.IsFinite(f) => JsonValue.Create(f),
            double d when double.IsFinite(d) => JsonValue.Create(d),
            float f => JsonValue.Create(f.ToString(CultureInfo.InvariantCulture)),
            double d => JsonValue.Create(d.ToString(CultureInfo.InvariantCulture)),
            string s => JsonValue.Create(s),
            _ => throw new ArgumentException("Unknown scalar CLR type: " + scalar.Value.GetType().Name, nameof(scalar)),
        };
}
