using System.Reflection;

namespace Graft.Gui.Services;

/// <summary>The version an assembly carries, as shown to the user.</summary>
public static class AppVersion
{
    /// <summary>
    /// The informational version without its <c>+metadata</c> suffix ("1.4.0+abc123" gives
    /// "1.4.0"), else the assembly version, else "0.0.0".
    /// </summary>
    public static string Text(Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString() ?? "0.0.0";
        var plus = informational.IndexOf('+', StringComparison.Ordinal);
        return plus < 0 ? informational : informational[..plus];
    }
}
