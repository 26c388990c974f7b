namespace Graft.Core.Model;

/// <summary>A property whose value is a reference to another object.</summary>
/// <param name="Reference">The referenced object.</param>
public sealed record ObjectValue(ObjectReference Reference) : PropertyValue;
