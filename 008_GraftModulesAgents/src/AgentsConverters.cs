using System.Globalization;
using Avalonia.Data.Converters;

namespace Graft.Modules.Agents;

/// <summary>Value converters the module's views use.</summary>
public static class AgentsConverters
{
    /// <summary>A name's first letter, upper-cased, standing in for the agent on its tile; <c>?</c> for no name.</summary>
    public static IValueConverter Monogram { get; } = new FuncValueConverter<object?, string>(value =>
        value?.ToString() is { Length: > 0 } name ? name[..1].ToUpper(CultureInfo.CurrentCulture) : "?");
}
