/*
 * Loads each embedded JSON resource under the module's texts prefix into the shared text table. A
 * default Lazy makes this happen only once, even when the first calls arrive concurrently.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Graft.Core.Text;

namespace Graft.Modules.Unreal;

/// <summary>
/// Loads and registers embedded resources/Texts/*.json under the
/// Graft.Modules.Unreal.Texts. prefix.
/// </summary>
internal static class UnrealTexts
{
    private const string Prefix = "Graft.Modules.Unreal.Texts.";

    private static readonly Lazy<bool> _registered = new(Register);

    /// <summary>
    /// Registers the texts once; safe to call from static initializers
    /// before any text is read.
    /// </summary>
    public static void EnsureRegistered()
    {
        _ = _registered.Value;
    }

    private static bool Register()
    {
        var assembly = typeof(UnrealTexts).Assembly;
        foreach (var resource in assembly.GetManifestResourceNames().Where(r => r.StartsWith(Prefix, StringComparison.Ordinal) && r.EndsWith(".json", StringComparison.Ordinal)))
        {
            using var stream = assembly.GetManifestResourceStream(resource)!;
            using var document = JsonDocument.Parse(stream);
            var entries = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var property in document.RootElement.EnumerateObject())
            {
                // Only string values from the root object are kept; other kinds are skipped, and a
                // repeated key keeps its last value.
                if (property.Value.ValueKind == JsonValueKind.String && property.Value.GetString() is { } value)
                {
                    entries[property.Name] = value;
                }
            }

            // The table name is the resource name with the prefix and the .json suffix removed, so
            // Graft.Modules.Unreal.Texts.Main.json is added as Main.
            Texts.Add(resource[Prefix.Length..^".json".Length], entries);
        }

        return true;
    }
}
