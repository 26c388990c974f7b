using System;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Graft.Core.Model;

/// <summary>The primitive kinds a scalar property value can have.</summary>
public enum ScalarKind
{
    Bool,
    Int8,
    UInt8,
    Int16,
    UInt16,
    Int32,
    UInt32,
    Int64,
    UInt64,
    Float,
    Double,
    String,
    Name,
    Text,
    Enum,
    SoftObjectPath,
}

/// <summary>A scalar property — a single primitive value.</summary>
/// <remarks>
/// <para>
/// Integers, floats and bools carry their native .NET value directly, so callers that parse a property can
/// pattern-match on the native type rather than re-parsing a string. Strings share one kind per reader-visible
/// type — a <c>NameProperty</c> is not the same kind as a <c>StrProperty</c>, though both use a string.
/// </para>
/// <para>
/// Enums are only ever written as a bare name, never <c>Type::Name</c>, so the name alone identifies the value.
/// </para>
/// </remarks>
public sealed record ScalarValue : PropertyValue
{
    public ScalarKind Kind { get; }

    /// <summary>
    /// Boxed native value; its runtime type always matches Kind, e.g. Int32 holds an int and Name
    /// holds a string.
    /// </summary>
    public object Value { get; }

    /// <summary>
    /// Private so Kind and the boxed type can only be paired by the factories below.
    /// </summary>
    private ScalarValue(ScalarKind kind, object value)
    {
        Kind = kind;
        Value = value;
    }

    public static ScalarValue Bool(bool value) => new(ScalarKind.Bool, value);
    public static ScalarValue Int8(sbyte value) => new(ScalarKind.Int8, value);
    public static ScalarValue UInt8(byte value) => new(ScalarKind.UInt8, value);
    public static ScalarValue Int16(short value) => new(ScalarKind.Int16, value);
    public static ScalarValue UInt16(ushort value) => new(ScalarKind.UInt16, value);
    public static ScalarValue Int32(int value) => new(ScalarKind.Int32, value);
    public static ScalarValue UInt32(uint value) => new(ScalarKind.UInt32, value);
    public static ScalarValue Int64(long value) => new(ScalarKind.Int64, value);
    public static ScalarValue UInt64(ulong value) => new(ScalarKind.UInt64, value);
    public static ScalarValue Float(float value) => new(ScalarKind.Float, value);
    public static ScalarValue Double(double value) => new(ScalarKind.Double, value);

    /// <summary>
    /// String-backed kinds reject null but accept an empty string.
    /// </summary>
    public static ScalarValue String(string value) => OfString(ScalarKind.String, value);
    public static ScalarValue Name(string value) => OfString(ScalarKind.Name, value);
    public static ScalarValue Text(string value) => OfString(ScalarKind.Text, value);
    public static ScalarValue Enum(string value) => OfString(ScalarKind.Enum, value);
    public static ScalarValue SoftObjectPath(string value) => OfString(ScalarKind.SoftObjectPath, value);

    /// <summary>
    /// Invariant culture keeps output stable across locales, e.g. Float 1.5 prints "Float 1.5"
    /// rather than "Float 1,5".
    /// </summary>
    public override string ToString() =>
        $"{Kind} {Convert.ToString(Value, CultureInfo.InvariantCulture)}";

    private static ScalarValue OfString(ScalarKind kind, string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new(kind, value);
    }
};
