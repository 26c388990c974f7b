using System.Runtime.CompilerServices;

namespace Graft.Core.Model;

/// <summary>An exported UObject within the .uasset.</summary>
/// <remarks>Corresponds to UE's FObjectExport. Pins are stored as data on this node
/// (Graft's model extension); see <see cref="GraphPin"/>.</remarks>
public sealed record AssetExport
{
	/// <summary>The name of this object within the package. Combined with class to form the full path.</summary>
	public required string ObjectName { get; init; }

	/// <summary>The class of this object (its type). E.g., K2Node_FunctionEntry, K2Node_CallFunction.</summary>
	public required ObjectReference Class { get; init; }

	/// <summary>The outer object — typically the UEdGraph or UClass that owns this object.</summary>
	public ObjectReference Outer { get; init; } = ObjectReference.Null;

	/// <summary>Super-class for this object if this is a UClass export.</summary>
	public ObjectReference Super { get; init; } = ObjectReference.Null;

	/// <summary>Template (archetype) object of this export.</summary>
	public ObjectReference Template { get; init; } = ObjectReference.Null;

	/// <summary>Object flags bitmask. See EObjectFlags.</summary>
	public uint ObjectFlags { get; init; }

	/// <summary>All property values extracted from the tagged property list.</summary>
	public EquatableArray<AssetProperty> Properties { get; init; }

	/// <summary>Graph pins for this node. Derived from EdGraphPin structures within the node's properties.</summary>
	public EquatableArray<GraphPin> Pins { get; init; }

	/// <summary>Indicates whether this export was fully or partially parsed, or not at all.</summary>
	public ParseStatus Status { get; init; }

	/// <summary>Raw serialized bytes for this export. Used by Get_Asset for exports that could not be fully parsed.</summary>
	public EquatableArray<byte> RawData { get; init; }

	/// <summary>Human-readable reason why this export failed to parse, if Status is Unparsed. Otherwise, <see langword="null"/>.</summary>
	public string? FailureReason { get; init; }
}
