using Graft.Core.Diff;
using Graft.Core.Text;

using System.Text;
using System.Text.Json;

namespace Graft.Core.Formats.Plugins;

/// <summary>
/// “plugin.json” — wat een dropfolder-plugin is en hoe Graft hem mag gebruiken.
/// Een plugin is een map onder plugins/ met dit bestand plus het programma dat
/// ernaast wordt verwezen. Graft vertrouwt nooit op een eigen claim dat een
/// programma “veilig” is, maar op wat er in de map staat en wat de map verklaart.
///
/// Pure parsing: geen IO, geen process — de testbare laag.
/// </summary>
public sealed record PluginManifest(
    string Id,
    string Name,
    string Directory,
    IReadOnlyList<string> Extensions,
    string Command,
    IReadOnlyList<string> Arguments,
    TimeSpan Timeout,
    PropertyCategories Categories,
    string? Version = null,
    string? Description = null)
{
    public const string FileName = "plugin.json";

    /// <summary>Protocolversie van dit JSON-bestand — niet de appversie.</summary>
    public const int Protocol = 1;

    public const string FilePlaceholder = "{file}";
    public const string PathPlaceholder = "{path}";

    private static readonly TimeSpan _defaultTimeout = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan _maxTimeout = TimeSpan.FromMinutes(10);

    /// <summary>Gebruikt de plugin het actieve bestand (<c>{file}</c>)?</summary>
    public bool UsesFile => Arguments.Any(a => a.Contains(FilePlaceholder, StringComparison.Ordinal));

    /// <summary>
    /// Leest een manifest. Valt een veld weg, dan geldt de standaardwaarde; en
    /// bevat iets iets liegerigs — een tijdslimiet ≤0 — dan is het bestand
    /// ongeldig. Niets wordt geraden.
    /// </summary>
    public static (PluginManifest? Manifest, string? Error) Parse(string json, string directory)
    {
        // A null json is a caller bug and throws; only malformed content comes back as an error
        // tuple.
        ArgumentNullException.ThrowIfNull(json);
        ArgumentException.ThrowIfNullOrEmpty(directory);

        // Each rejection returns a message instead of throwing, so one bad plugin folder never
        // stops the others from loading.
        try
        {
            using JsonDocument document = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true
            });
            JsonElement root = document.RootElement;

            if (root.ValueKind is not JsonValueKind.Object)
                return (null, Texts.Get("Formats.PluginManifest.24"));

            // Protocol is verplicht juist omdat het zich wél mag weigeren: een
            // plugin die op een nieuwere manifestversie stuit, krijgt een eerlijke
            // uitleg in plaats van stilzwijgend kapotte parsings.
            if (!root.TryGetProperty("protocol", out JsonElement protocol) || !protocol.TryGetInt32(out int version) || version != Protocol)
                return (null, Texts.Format("Formats.PluginManifest.25", Protocol));

            string? id = String(root, "id");
            // The id is limited to 64 ASCII letters, digits, '-', '.' and '_', so it contains no
            // path separators or spaces.
            if (id is null || id.Length > 64 || !id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_'))
                return (null, Texts.Get("Formats.PluginManifest.26"));

            string? command = String(root, "command");
            if (string.IsNullOrWhiteSpace(command))
                return (null, Texts.Get("Formats.PluginManifest.27"));

            // Extensions are normalised before deduplication: "JSON" and ".json" both become
            // ".json" and count once.
            List<string> extensions = [.. Strings(root, "extensions")
                .Select(e => (e.StartsWith('.') ? e : "." + e).ToLowerInvariant())
                .Distinct(StringComparer.Ordinal)];
            // Length under 2 rejects a bare "."; slashes and wildcards are refused so an extension
            // can never act as a path or a pattern.
            if (extensions.Count == 0 || extensions.Any(e => e.Length < 2 || e.IndexOfAny(['/', '\\', '*', '?']) >= 0))
                return (null, Texts.Get("Formats.PluginManifest.28"));

            TimeSpan timeout = _defaultTimeout;
            if (root.TryGetProperty("timeoutSeconds", out JsonElement timeoutSeconds))
            {
                // A present but non-numeric or non-positive value is an error, not a fallback to
                // the default; only a missing field gives 60 seconds.
                if (!timeoutSeconds.TryGetDouble(out double seconds) || seconds <= 0)
                    return (null, Texts.Get("Formats.PluginManifest.29"));
                // Large values are clamped rather than refused: 3600 becomes 600 seconds.
                timeout = TimeSpan.FromSeconds(Math.Min(seconds, _maxTimeout.TotalSeconds));
            }

            PropertyCategories categories = PropertyCategories.None;
            // A categories value that is not an object is ignored and leaves None.
            if (root.TryGetProperty("categories", out JsonElement categoriesElement) && categoriesElement.ValueKind is JsonValueKind.Object)
            {
                categories = new PropertyCategories(
                    Strings(categoriesElement, "layout"),
                    Strings(categoriesElement, "editorState"),
                    Strings(categoriesElement, "unordered"));
            }

            // Missing name falls back to the id; arguments may be empty, in which case UsesFile is
            // false.
            var manifest = new PluginManifest(
                id,
                String(root, "name") ?? id,
                directory,
                extensions,
                command,
                Strings(root, "arguments"),
                timeout,
                categories,
                String(root, "version"),
                String(root, "description"));

            return (manifest, null);
        }
        catch (JsonException ex)
        {
            // LineNumber is zero-based, so one is added for a human-readable line.
            return (null, Texts.Format("Formats.PluginManifest.30", ex.LineNumber + 1));
        }
        // Een lijstitem dat geen tekst is, laat GetString een InvalidOperationException
        // gooien; in plaats daarvan hoort de eigen uitleg terug te komen.
        catch (InvalidOperationException)
        {
            return (null, Texts.Get("Formats.PluginManifest.31"));
        }
    }

    private static string? String(JsonElement element, string name)
        => element.TryGetProperty(name, out JsonElement value) && value.ValueKind is JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Empty strings are dropped after the check, so ["", "x"] yields ["x"]; a non-string item such
    /// as a number makes GetString throw, which Parse turns into its own error.
    /// </summary>
    private static List<string> Strings(JsonElement element, string name)
        => element.TryGetProperty(name, out JsonElement value) && value.ValueKind is JsonValueKind.Array
            ? [.. value.EnumerateArray().Select(item => item.GetString() ?? throw new InvalidOperationException()).Where(s => s.Length > 0)]
            : [];
}
