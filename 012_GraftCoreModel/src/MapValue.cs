namespace Graft.Core.Model;

/// <summary>A map property: key/value pairs in their serialized order.</summary>
public sealed record MapValue(EquatableArray<MapEntry> Entries) : PropertyValue;

/// <summary>One key/value pair of a <see cref="MapValue"/>.</summary>
public sealed record MapEntry(PropertyValue Key, PropertyValue Value);
