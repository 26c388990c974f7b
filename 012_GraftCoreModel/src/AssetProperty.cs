using System.Runtime.CompilerServices;

namespace Graft.Core.Model;

/// <summary>An individual reflected property belonging to an export.</summary>
/// <remarks>The ArrayIndex values are not usually relevant to the loaded data contained within, but
/// provides a resolution of how the system can distinguish between each array item decoded from the package.</remarks>
public sealed record AssetProperty
{
	/// <summary>Validated property name - should match the static reflection data found in the game or editor.</summary>
	public string Name { get; init; }

	/// <summary>Resolved property value, or <see langword="null"/> if the value could not be decoded.</summary>
	public PropertyValue Value { get; init; }

	/// <summary>Array sub-index. Zero for scalar properties. >0 for elements of a static array.</summary>
	public int ArrayIndex { get; init; }

	/// <summary>Initializes a new instance of <see cref="AssetProperty"/>.</summary>
	/// <param name="Name">The name of the property.</param>
	/// <param name="Value">The property's value.</param>
	/// <param name="ArrayIndex">The array sub-index of the property. Defaults to 0.</param>
	public AssetProperty(string Name, PropertyValue Value, int ArrayIndex = 0)
	{
		// The positional constructor sets these init properties directly, so no null check runs; a
		// null value passed here is kept and stands for a value that could not be decoded, as the
		// summary allows.
		this.Name = Name;
		this.Value = Value;
		this.ArrayIndex = ArrayIndex;
	}

	/// <summary>Deconstructs this property into its name, value and array sub-index.</summary>
	public void Deconstruct(out string Name, out PropertyValue Value, out int ArrayIndex)
	{
		// Parameter order here must match the constructor, so positional patterns and
		// deconstruction read name, value and index in the same order the property was built with.
		Name = this.Name;
		Value = this.Value;
		ArrayIndex = this.ArrayIndex;
	}
}
