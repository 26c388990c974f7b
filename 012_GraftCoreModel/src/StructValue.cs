namespace Graft.Core.Model;

/// <summary>
/// A compound property: a typed bag of named sub-properties, terminated on the wire by a pseudo-property that just
/// says <c>None</c>.
/// </summary>
/// <param name="StructType">
/// The struct type, e.g. <c>UserDefinedStruct</c> or <c>Vector</c> — taken from the property's own header, since a
/// <c>StructProperty</c> body doesn't name its type.
/// </param>
/// <param name="Fields">The member properties.</param>
public sealed record StructValue(string StructType, EquatableArray<AssetProperty> Fields) : PropertyValue;
