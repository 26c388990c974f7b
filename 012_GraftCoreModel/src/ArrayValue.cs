namespace Graft.Core.Model;

/// <summary>A homogeneous array of values.</summary>
/// <remarks>All items must be the same subtype as the declaring property.
/// Nested arrays are represented by an inner <see cref="ArrayValue"/> inside the Items.</remarks>
public sealed record ArrayValue(EquatableArray<PropertyValue> Items) : PropertyValue;
