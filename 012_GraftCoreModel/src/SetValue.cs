namespace Graft.Core.Model;

/// <summary>A property that is zero or more other property values all of the same type.</summary>
/// <param name="Items">The member values.</param>
public sealed record SetValue(EquatableArray<PropertyValue> Items) : PropertyValue;
