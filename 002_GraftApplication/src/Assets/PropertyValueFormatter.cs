/*
 * Renders a property value tree as one line of bounded length. Format validates the limit and
 * starts a shared StringBuilder. Append then recurses through each value kind, and AppendList and
 * AppendJoined write separated items. Before appending, every recursive step and loop checks the
 * builder's length against the limit, so large arrays or maps stop early. Because the text can
 * still run past the limit, Format cuts it afterwards. Scalars are written with invariant culture.
 */
using System.Text;
using Graft.Core.Model;
using Graft.Core.Text;

namespace Graft.Application.Assets;

/// <summary>
/// Renders a <see cref="PropertyValue"/> as one short line of text.
/// </summary>
/// <remarks>
/// Truncated at <see cref="MaxLength"/> rather than rendering the whole tree: a property can hold an
/// array of hundreds of structs, and materialising that string to throw most of it away is waste.
/// Appending stops once the limit is passed.
/// </remarks>
public static class PropertyValueFormatter
{
    /// <summary>The longest single rendering produced.</summary>
    public const int MaxLength = 160;

    /// <summary>Renders <paramref name="value"/> as one line of at most <see cref="MaxLength"/> characters.</summary>
    public static string Format(PropertyValue value) => Format(value, MaxLength);

    /// <summary>Renders <paramref name="value"/> as one line of at most <paramref name="maxLength"/> characters.</summary>
    public static string Format(PropertyValue value, int maxLength)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(maxLength, 2);
        if (value is null)
        {
            return "—";
        }

        var builder = new StringBuilder();
        Append(builder, value, maxLength);
        // The builder can overshoot, because limits are checked before a piece is added, not
        // after. For example, a 200-character build with maxLength 160 returns its first 159
        // characters plus "…", which is 160 in total.
        return builder.Length <= maxLength
            ? builder.ToString()
            : builder.ToString(0, maxLength - 1) + "…";
    }

    private static void Append(StringBuilder builder, PropertyValue value, int limit)
    {
        // All nested calls share one builder. Once it is past the limit, deeper values add
        // nothing, though the caller still appends its closing bracket.
        if (builder.Length > limit)
        {
            return;
        }

        switch (value)
        {
            case ScalarValue scalar:
                builder.Append(Scalar(scalar));
                break;

            case ObjectValue reference:
                // A null reference renders as None. Any other reference renders as its names
                // joined by "/".
                builder.Append(reference.Reference.Kind == ObjectReferenceKind.Null
                    ? "None"
                    : string.Join("/", reference.Reference.Names));
                break;

            case StructValue structValue:
                builder.Append(structValue.StructType).Append('(');
                AppendJoined(builder, structValue.Fields, limit, static (buffer, field, at) =>
                {
                    buffer.Append(field.Name).Append('=');
                    // Field values recurse with the same limit, passed in as the lambda's last
                    // argument.
                    Append(buffer, field.Value, at);
                });
                builder.Append(')');
                break;

            case ArrayValue array:
                AppendList(builder, '[', array.Items, ']', limit);
                break;

            case SetValue set:
                AppendList(builder, '{', set.Items, '}', limit);
                break;

            case MapValue map:
                builder.Append('{');
                AppendJoined(builder, map.Entries, limit, static (buffer, entry, at) =>
                {
                    Append(buffer, entry.Key, at);
                    buffer.Append(": ");
                    Append(buffer, entry.Value, at);
                });
                builder.Append('}');
                break;

            case RawValue raw:
                // Raw values are not expanded. Only the type name and the data's item count go
                // through the text template.
                builder.Append(Texts.FormatInvariant(
                    "App.PropertyValueFormatter.55",
                    raw.TypeName,
                    raw.Data.Count));
                break;
        }
    }

    private static void AppendList(
        StringBuilder builder, char open, EquatableArray<PropertyValue> items, char close, int limit)
    {
        builder.Append(open);
        AppendJoined(builder, items, limit, static (buffer, item, at) => Append(buffer, item, at));
        builder.Append(close);
    }

    private static void AppendJoined<T>(
        StringBuilder builder, EquatableArray<T> items, int limit, Action<StringBuilder, T, int> append)
        where T : IEquatable<T>
    {
        // The length test stops the loop before the next item once the limit is passed, so the
        // rest are never rendered. An empty collection yields only its brackets.
        for (var index = 0; index < items.Count && builder.Length <= limit; index++)
        {
            if (index > 0)
            {
                builder.Append(", ");
            }
            append(builder, items[index], limit);
        }
    }

    /// <summary>
    /// G9 and G17 keep enough digits to round-trip float and double. String and Name kinds are
    /// quoted. Any other empty string shows as None.
    /// </summary>
    private static string Scalar(ScalarValue scalar) => scalar.Value switch
    {
        bool boolean => boolean ? "true" : "false",
        float single => single.ToString("G9", System.Globalization.CultureInfo.InvariantCulture),
        double real => real.ToString("G17", System.Globalization.CultureInfo.InvariantCulture),
        string text when scalar.Kind is ScalarKind.String or ScalarKind.Name => $"\"{text}\"",
        string text => text.Length == 0 ? "None" : text,
        _ => Convert.ToString(scalar.Value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty,
    };
}
