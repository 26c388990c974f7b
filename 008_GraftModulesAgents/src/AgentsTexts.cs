using System.Reflection;
using System.Text.Json;
using Graft.Core.Text;

namespace Graft.Modules.Agents;

/// <summary>
/// The module's texts, read from the embedded JSON resources under the <c>Texts</c> prefix, one
/// catalog per resource. The first call registers them; later calls do nothing.
/// </summary>
internal static class AgentsTexts
{
    private const string Prefix = "Graft.Modules.Agents.Texts.";

    /// <summary>
    /// Lazy runs Register once, even with concurrent callers, and caches its result.
    /// </summary>
    private static readonly Lazy<bool> _registered = new(Register);

    public static void EnsureRegistered() => _ = _registered.Value;

    private static bool Register()
    {
        var assembly = typeof(AgentsTexts).Assembly;
        foreach (var name in assembly.GetManifestResourceNames())
        {
            if (!name.StartsWith(Prefix, StringComparison.Ordinal)
                || !name.EndsWith(".json", StringComparison.Ordinal))
            {
                continue;
            }

            using var stream = assembly.GetManifestResourceStream(name)!;
            using var document = JsonDocument.Parse(stream);
            var entries = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var property in document.RootElement.EnumerateObject())
            {
                // Only string values are kept; a null value is skipped, while a number or object
                // makes GetString throw.
                if (property.Value.GetString() is { } text)
                {
                    // A repeated key keeps its last value.
                    entries[property.Name] = text;
                }
            }

            // The language is the resource name between the prefix and ".json":
            // "Graft.Modules.Agents.Texts.de.json" gives "de".
            var language = name[Prefix.Length..^".json".Length];
            Texts.Add(language, entries);
        }

        return true;
    }
}
