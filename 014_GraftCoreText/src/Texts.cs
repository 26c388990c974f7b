using System.Text.Json;
using System.Text.Json.Serialization;
namespace Graft.Core.Text;
/// <summary>
/// Language-specific message tables, loaded from embedded JSON
/// resources at startup. The active language is swapped atomically:
/// the current table is a single volatile reference, so adding a
/// language (or all of them) never perturbs lookups in flight.
/// </summary>
public static class Texts
{
    public const string DefaultLanguage = "en";
    private static readonly Dictionary<string, IReadOnlyDictionary<string, string>> _tables = Load();
    private static volatile IReadOnlyDictionary<string, string> _current = _tables[DefaultLanguage];
    private static volatile string _language = DefaultLanguage;
    // Extra languages, loaded on demand by the host. Get() and the Language setter read these.
    private static readonly Lock _extraGate = new();
    private static volatile Dictionary<string, IReadOnlyDictionary<string, string>> _extra = new(StringComparer.Ordinal);
    /// <summary>
    /// The active UI language, as a culture id.
    /// Unknown ids fall back to the default.
    /// </summary>
    public static string Language
    {
        get => _language;
        set
        {
            // A null or unknown id selects the default language rather than throwing.
            var normalized = value != null && (_tables.ContainsKey(value) || _extra.ContainsKey(value)) ? value : DefaultLanguage;
            // The table is written before the name, so a reader may briefly see the new table
            // together with the old name.
            _current = _tables.TryGetValue(normalized, out var table) ? table : _tables[DefaultLanguage];
            _language = normalized;
        }
    }
    /// <summary>
    /// Returns the text for a message key in the active language. Keys
    /// missing from the active table fall back to the default language,
    /// then to the key itself, so the UI never shows blanks.
    /// </summary>
    public static string Get(string key)
    {
        // Shipped tables are checked first, and extension tables only when both miss, so an added
        // language never overrides a shipped message for any key.
        if (_current.TryGetValue(key, out var text) || _tables[DefaultLanguage].TryGetValue(key, out text))
        {
            return text;
        }
        // Extension languages (loaded on demand) behave like the shipped
        // tables: active language first, default language second.
        var extra = _extra;
        if ((extra.TryGetValue(_language, out var table) && table.TryGetValue(key, out text))
            || (extra.TryGetValue(DefaultLanguage, out table) && table.TryGetValue(key, out text)))
        {
            return text;
        }
        return key;
    }
    /// <summary>
    /// Registers (or extends) a language table loaded at runtime.
    /// Existing keys win, so an extension cannot override the
    /// shipped messages.
    /// </summary>
    public static void Add(string language, IReadOnlyDictionary<string, string> texts)
    {
        // Null and empty ids are rejected, so no table is registered under an empty key.
        ArgumentException.ThrowIfNullOrEmpty(language);
        ArgumentNullException.ThrowIfNull(texts);
        lock (_extraGate)
        {
            // Copy-on-write: published dictionaries are never mutated, because Get reads them
            // without taking the lock.
            var merged = _extra.TryGetValue(language, out var existing)
                ? new Dictionary<string, string>(existing, StringComparer.Ordinal)
                : new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var (key, value) in texts)
            {
                // The first value for a key wins, so later calls with the same key are ignored
                // rather than replacing it.
                merged.TryAdd(key, value);
            }
            var copy = new Dictionary<string, IReadOnlyDictionary<string, string>>(_extra, StringComparer.Ordinal);
            copy[language] = merged;
            // The new map is published only after it is fully built, so readers see either the old
            // set or the new one.
            _extra = copy;
        }
    }
    /// <summary>
    /// Text with positional placeholders ({0}, {1}...) filled in,
    /// using culture-sensitive number and date formatting.
    /// </summary>
    public static string Format(string key, params object[] args) =>
        string.Format(System.Globalization.CultureInfo.CurrentCulture, Get(key), args);
    /// <summary>
    /// Text with placeholders filled in, formatted with the invariant
    /// culture, for terminal output that is consumed by scripts, not
    /// read by the user.
    /// </summary>
    public static string FormatInvariant(string key, params object[] args) =>
        string.Format(System.Globalization.CultureInfo.InvariantCulture, Get(key), args);
    // Reads every bundled texts.<language>.json into its language table.
    private static Dictionary<string, IReadOnlyDictionary<string, string>> Load()
    {
        var assembly = typeof(Texts).Assembly;
        var tables = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal);
        foreach (var name in assembly.GetManifestResourceNames())
        {
            if (name.StartsWith("Graft.Core.Text.", StringComparison.Ordinal)
                && name.EndsWith(".json", StringComparison.Ordinal))
            {
                using var stream = assembly.GetManifestResourceStream(name)!;
                // Strips the prefix and the ".json" suffix, for example "Graft.Core.Text.de.json"
                // becomes key "de".
                tables[name[("Graft.Core.Text.".Length)..^".json".Length]] = JsonSerializer.Deserialize(
                    stream, TextsJsonContext.Default.DictionaryStringString) ?? [];
            }
        }
        // This guarantees a default table, so the indexers in the field initializer, Language and
        // Get never throw.
        if (!tables.ContainsKey(DefaultLanguage))
        {
            tables[DefaultLanguage] = new Dictionary<string, string>();
        }
        return tables;
    }
}
[JsonSerializable(typeof(Dictionary<string, string>))]
internal sealed partial class TextsJsonContext : JsonSerializerContext
{
}
