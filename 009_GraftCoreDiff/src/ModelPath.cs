namespace Graft.Core.Diff;

using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;

using Graft.Core.Model;

/// <summary>
/// Identifies a semantic model location in canonical Graft path syntax.
/// </summary>
public sealed record ModelPath
{
    /// <summary>
    /// Characters escaped within structure and element names.
    /// </summary>
    private const string NameSpecialCharacters = @"\./:[]()"",={}";

    private ModelPath(string value) => Value = value;

    /// <summary>
    /// Gets the rendered canonical path text.
    /// </summary>
    public string Value { get; }

    /// <summary>
    /// Gets the native-properties collection path under this export diff path.
    /// </summary>
    public ModelPath Properties
        => new(this.Value + ".Properties");

    /// <summary>
    /// Gets the pins collection path under this export diff path.
    /// </summary>
    public ModelPath Pins
        => new(this.Value + ".Pins");

    /// <summary>
    /// Creates a path rooted at an export table entry.
    /// </summary>
    /// <param name="export">Export whose outer chain and name define the root.</param>
    /// <returns>Logical root path.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="export"/> is <see langword="null"/>.</exception>
    public static ModelPath ForExport(AssetExport export)
    {
        ArgumentNullException.ThrowIfNull(export);
        return ForExport(export.Outer, export.ObjectName);
    }

    /// <summary>
    /// Creates a path rooted at an outer chain and object name.
    /// </summary>
    /// <param name="outer">Outer object identity.</param>
    /// <param name="objectName">Object name at the end of the outer chain.</param>
    /// <returns>Logical root path.</returns>
    /// <exception cref="ArgumentNullException">Either argument is <see langword="null"/>.</exception>
    public static ModelPath ForExport(ObjectReference outer, string objectName)
    {
        ArgumentNullException.ThrowIfNull(outer);
        ArgumentNullException.ThrowIfNull(objectName);

        // The bracket and the optional "Import:" marker keep an export path from colliding with an
        // imported object of the same outer chain and name.
        var text = new StringBuilder("Export[");
        if (outer.Kind == ObjectReferenceKind.Import)
            text.Append("Import:");
        // Each outer name is escaped before its '/' separator, so a '/' inside a name cannot be
        // read as another level of the chain.
        foreach (var name in outer.Names)
            AppendName(text, name).Append('/');
        AppendName(text, objectName).Append(']');
        return new ModelPath(text.ToString());
    }

    /// <summary>
    /// Appends a native property path element.
    /// </summary>
    /// <param name="property">Native property whose name and array index define the element.</param>
    /// <returns>Extended path.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="property"/> is <see langword="null"/>.</exception>
    public ModelPath Member(AssetProperty property)
    {
        ArgumentNullException.ThrowIfNull(property);
        return this.Member(property.Name, property.ArrayIndex);
    }

    /// <summary>
    /// Appends a member path element with the UAsset array-index suffix when non-zero.
    /// </summary>
    /// <param name="name">Property or pin name.</param>
    /// <param name="arrayIndex">Fixed-array element index.</param>
    /// <returns>Extended path.</returns>
    public ModelPath Member(string name, int arrayIndex = 0)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentOutOfRangeException.ThrowIfNegative(arrayIndex);

        var text = new StringBuilder(this.Value).Append('.');
        AppendName(text, name);
        // Index zero renders with no suffix, so "Count" and "Count(0)" never both appear for the
        // same element; index 2 renders as "Count(2)".
        if (arrayIndex > 0)
            text.Append('(').Append(arrayIndex.ToString(CultureInfo.InvariantCulture)).Append(')');
        return new ModelPath(text.ToString());
    }

    /// <summary>
    /// Appends a zero-based collection index.
    /// </summary>
    /// <param name="index">Collection position.</param>
    /// <returns>Extended path.</returns>
    public ModelPath Index(int index)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        return new ModelPath(this.Value + "[" + index.ToString(CultureInfo.InvariantCulture) + "]");
    }

    /// <summary>
    /// Appends a normalized value key.
    /// </summary>
    /// <param name="key">Canonical value representing set membership or map key.</param>
    /// <returns>Extended path.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="key"/> is <see langword="null"/>.</exception>
    public ModelPath Key(PropertyValue key)
    {
        ArgumentNullException.ThrowIfNull(key);
        var text = new StringBuilder(this.Value).Append('[');
        // Keys are rendered as typed canonical text, so equal values give equal paths and matching
        // can compare paths as plain strings.
        AppendKey(text, key);
        return new ModelPath(text.Append(']').ToString());
    }

    /// <inheritdoc />
    public override string ToString()
        => this.Value;

    /// <summary>
    /// Escapes a structure/element name.
    /// </summary>
    private static StringBuilder AppendName(StringBuilder builder, string name)
    {
        foreach (var ch in name)
        {
            // Escaping every separator used by the path and key grammar keeps the rendered text
            // unambiguous, so two different name sequences never render to the same path.
            if (NameSpecialCharacters.Contains(ch, StringComparison.Ordinal))
                builder.Append('\\');
            builder.Append(ch);
        }
        return builder;
    }

    /// <summary>
    /// Appends a quoted string with quotes and backslashes escaped.
    /// </summary>
    private static void AppendQuoted(StringBuilder builder, string text)
    {
        builder.Append('"');
        foreach (var ch in text)
        {
            if (ch is '"' or '\\')
                builder.Append('\\');
            builder.Append(ch);
        }
        builder.Append('"');
    }

    /// <summary>
    /// Appends the canonical text form of a typed normalized value.
    /// </summary>
    private static void AppendKey(StringBuilder builder, PropertyValue value)
    {
        switch (value)
        {
            case ScalarValue scalar:
                AppendScalar(builder, scalar);
                break;
            case StructValue structure:
                AppendStruct(builder, structure);
                break;
            case ArrayValue array:
                AppendList(builder, '[', array.Items, ']');
                break;
            case SetValue set:
                AppendList(builder, '{', set.Items, '}');
                break;
            case MapValue map:
                AppendMap(builder, map);
                break;
            case ObjectValue objectValue:
                AppendReference(builder, objectValue.Reference);
                break;
            case RawValue raw:
                builder.Append("Raw(");
                AppendQuoted(builder, raw.TypeName);
                // Raw data is written as hex inside Raw(...), so opaque bytes still give a stable
                // key, for example bytes 0x0A 0xFF render as "0AFF".
                builder.Append(',').Append(Convert.ToHexString(raw.Data.AsSpan())).Append(')');
                break;
            default:
                // Any new value variant has to be added here, or building a key for it throws
                // instead of rendering an ambiguous path.
                throw new ArgumentException("Unknown property value variant: " + value.GetType().Name, nameof(value));
        }
    }

    /// <summary>
    /// Appends the typed canonical text form of a scalar value.
    /// </summary>
    private static void AppendScalar(StringBuilder builder, ScalarValue scalar)
    {
        var literal = scalar.Value switch
        {
            bool value => value ? "true" : "false",
            float value => value == 0 ? "0" : value.ToString("R", CultureInfo.InvariantCulture),
            double value => value == 0 ? "0" : value.ToString("R", CultureInfo.InvariantCulture),
            string => null,
            _ => Convert.ToString(scalar.Value, CultureInfo.InvariantCulture),
        };
        // A null literal only comes from the string arm, so the cast cannot fail; strings are
        // quoted to tell "1" apart from the number 1.
        if (literal is null)
            AppendQuoted(builder, (string)scalar.Value);
        else
            builder.Append(literal);
    }

    /// <summary>
    /// Appends the canonical text form of a typed struct value.
    /// </summary>
    private static void AppendStruct(StringBuilder builder, StructValue value)
    {
        AppendName(builder, value.StructType).Append('(');
        for (var index = 0; index < value.Fields.Count; index++)
        {
            var field = value.Fields[index];
            if (index > 0)
                builder.Append(',');
            AppendName(builder, field.Name);
            // This follows the same suffix rule as Member, so a field at index zero renders as a
            // bare name.
            if (field.ArrayIndex > 0)
                builder.Append('(').Append(field.ArrayIndex.ToString(CultureInfo.InvariantCulture)).Append(')');
            builder.Append('=');
            AppendKey(builder, field.Value);
        }
        builder.Append(')');
    }

    /// <summary>
    /// Appends the canonical text form of ordered typed values.
    /// </summary>
    private static void AppendList(
        StringBuilder builder,
        char open,
        EquatableArray<PropertyValue> items,
        char close)
    {
        builder.Append(open);
        for (var index = 0; index < items.Count; index++)
        {
            if (index > 0)
                builder.Append(',');
            AppendKey(builder, items[index]);
        }
        builder.Append(close);
    }

    /// <summary>
    /// Appends the canonical text form of a typed map value.
    /// </summary>
    private static void AppendMap(StringBuilder builder, MapValue map)
    {
        builder.Append('{');
        for (var index = 0; index < map.Entries.Count; index++)
        {
            if (index > 0)
                builder.Append(',');
            AppendKey(builder, map.Entries[index].Key);
            builder.Append(':');
            AppendKey(builder, map.Entries[index].Value);
        }
        builder.Append('}');
    }

    /// <summary>
    /// Appends the canonical text form of an object or soft-object reference.
    /// </summary>
    private static void AppendReference(StringBuilder builder, ObjectReference reference)
    {
        // A null reference renders as its kind alone with no parentheses, while every other kind
        // lists its names quoted and comma separated.
        builder.Append(reference.Kind);
        if (reference.Kind == ObjectReferenceKind.Null)
            return;
        builder.Append('(');
        for (var index = 0; index < reference.Names.Count; index++)
        {
            if (index > 0)
                builder.Append(',');
            // Reference names are quoted rather than name-escaped, so any character is allowed
            // inside them.
            AppendQuoted(builder, reference.Names[index]);
        }
        builder.Append(')');
    }
}
