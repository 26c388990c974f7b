namespace Graft.Core.Model;

/// <summary>
/// A property body that couldn't be decoded, kept as its raw bytes so it can still be displayed.
/// </summary>
public sealed record RawValue(string TypeName, EquatableArray<byte> Data) : PropertyValue;
