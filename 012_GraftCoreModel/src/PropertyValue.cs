using System.Runtime.CompilerServices;

namespace Graft.Core.Model;

/// <summary>A property value: some kind of data shared by a number of assets.</summary>
public abstract record PropertyValue
{
    /// <summary>
    /// Private protected keeps new value kinds inside this assembly.
    /// </summary>
    private protected PropertyValue()
    {
    }
}
