using System.Runtime.CompilerServices;

namespace Graft.Core.Model;

/// <summary>An object reference from a foreign package.</summary>
/// <remarks>Corresponds to UE's FObjectImport. Imports are external dependencies — classes, commands, 
/// or structs defined in other packages that exported objects reference.</remarks>
public sealed record AssetImport
{
	/// <summary>The name of the figure that is being imported.</summary>
	public required string ObjectName { get; init; }

	/// <summary>The name of the package that contains the class of the object being imported.</summary>
	public required string ClassPackage { get; init; }

	/// <summary>The class of the object.</summary>
	public required string ClassName { get; init; }

	/// <summary>The outer object. If this object is at the root of a package, then this value is <see cref="ObjectReference.Null"/>.</summary>
	public ObjectReference Outer { get; init; } = ObjectReference.Null;
}
