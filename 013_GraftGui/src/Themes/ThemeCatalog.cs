using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Avalonia.Media;

namespace Graft.Gui.Themes;

/// <summary>
/// The set of themes the running GUI can switch between: the themes embedded in the GUI assembly and
/// anything the loaded modules contribute.
/// </summary>
/// <remarks>
/// Embedded themes are parsed on their own and must be complete. A module theme may rebase onto an
/// embedded theme. Ids are unique: a module can never replace a bundled theme.
/// </remarks>
public sealed partial class ThemeCatalog
{
    /// <summary>The theme a fresh install starts on.</summary>
    public const string DefaultId = "light";

    private const string ResourcePrefix = "Graft.Gui.Themes.Data.";

    private readonly IReadOnlyList<ThemeDefinition> _embedded;

    private ThemeCatalog(IReadOnlyList<ThemeDefinition> themes)
    {
        _embedded = themes;
        Themes = themes;
        // FromJson never passes an empty list, so when no theme has the default id, the first
        // theme in display order becomes the default.
        Default = themes.FirstOrDefault(t => t.Id == DefaultId) ?? themes[0];
    }

    /// <summary>
    /// Raised when the contributed themes change, so a theme picker can rebuild.
    /// </summary>
    public event EventHandler? Changed;

    /// <summary>
    /// The available themes, ordered for display. Swap the whole value to change the set.
    /// </summary>
    public IReadOnlyList<ThemeDefinition> Themes { get; private set; }

    /// <summary>
    /// The theme a fresh install starts on.
    /// </summary>
    public ThemeDefinition Default { get; }

    /// <summary>
    /// Reads the theme files embedded in the GUI assembly, sorted by <see cref="ThemeDefinition.Order"/>.
    /// Module themes arrive through <see cref="SetModuleThemes"/>.
    /// </summary>
    public static ThemeCatalog LoadEmbedded()
    {
        Assembly assembly = typeof(ThemeCatalog).Assembly;
        var json = new List<string>();
        // The name match is ordinal and case-sensitive, so a file ending in ".JSON" is skipped.
        foreach (string name in assembly.GetManifestResourceNames()
                                        .Where(n => n.StartsWith(ResourcePrefix, StringComparison.Ordinal)
                                                 && n.EndsWith(".json", StringComparison.Ordinal)))
        {
            using Stream stream = assembly.GetManifestResourceStream(name)!;
            using var reader = new StreamReader(stream);
            json.Add(reader.ReadToEnd());
        }

        // If no resource matches the prefix and suffix, FromJson throws "No themes found."
        return FromJson(json);
    }

    /// <summary>
    /// Builds a catalog from theme documents, enforcing <see cref="ThemeTokens.Required"/>. No base
    /// theme is available here, so each document must be complete.
    /// </summary>
    /// <exception cref="InvalidDataException">A document is malformed or fails validation.</exception>
    public static ThemeCatalog FromJson(IEnumerable<string> documents)
    {
        // Ties in Order are broken by id, which keeps the display order stable whatever the order
        // of the resources.
        List<ThemeDefinition> themes = documents
            .Select(d => Parse(d, Array.Empty<ThemeDefinition>()))
            .OrderBy(t => t.Order)
            .ThenBy(t => t.Id, StringComparer.Ordinal)
            .ToList();

        if (themes.Count == 0)
        {
            throw new InvalidDataException("No themes found.");
        }
        // Duplicates are checked only after every document has parsed, so a malformed file is
        // reported before a clash.
        if (themes.Select(t => t.Id).Distinct(StringComparer.Ordinal).Count() != themes.Count)
        {
            throw new InvalidDataException("Theme ids must be unique.");
        }

        return new ThemeCatalog(themes);
    }

    /// <summary>
    /// Replaces the contributed themes with the set described by <paramref name="documents"/> — the
    /// complete set; an empty set clears them. Every module theme is validated like the embedded
    /// ones and may rebase onto an embedded theme, and a document the catalog must reject is
    /// skipped: its reason comes back in the result rather than failing the whole set. An id
    /// already taken — by a bundled theme or by another of the set's documents — is rejected; a
    /// module can never replace one of these themes.
    /// </summary>
    public IReadOnlyList<string> SetModuleThemes(IEnumerable<string> documents)
    {
        ArgumentNullException.ThrowIfNull(documents);
        // Seeding with the embedded list makes a bundled id collide like any other, and keeps the
        // embedded themes first in display order. Module themes follow in document order and are
        // not sorted.
        List<ThemeDefinition> all = _embedded.ToList();
        var warnings = new List<string>();
        foreach (string json in documents)
        {
            try
            {
                // Only embedded themes are offered as bases, so a module theme cannot rebase onto
                // another module theme, even one earlier in the same set.
                ThemeDefinition theme = Parse(json, _embedded);
                // When two documents in the set share an id, the first one wins. Ids are compared
                // ordinally, so "Dark" and "dark" are different themes.
                if (all.Any(t => string.Equals(t.Id, theme.Id, StringComparison.Ordinal)))
                {
                    warnings.Add($"Theme id '{theme.Id}' is already taken.");
                    continue;
                }

                all.Add(theme);
            }
            catch (InvalidDataException ex)
            {
                // Only validation failures become warnings. Any other exception escapes and leaves
                // Themes unchanged.
                warnings.Add(ex.Message);
            }
        }

        // Themes is replaced on every call, but Changed fires only when the new list differs
        // element by element from the current one.
        bool changed = !Themes.SequenceEqual(all);
        Themes = all;
        if (changed)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }

        return warnings;
    }

    /// <summary>
    /// The theme with the given id, or <see langword="null"/>.
    /// </summary>
    public ThemeDefinition? Find(string? id) =>
        id is null ? null : Themes.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.Ordinal));

    private static ThemeDefinition Parse(string json, IReadOnlyList<ThemeDefinition> bases)
    {
        ThemeFile file;
        try
        {
            // Comments are tolerated as documentation. The typed context keeps this out of
            // reflection-based serialisation.
            file = JsonSerializer.Deserialize(json, ThemeJsonContext.Default.ThemeFile)!;
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("Theme file is not valid JSON.", ex);
        }

        // A document that is just the JSON literal null deserialises to null, so it is rejected
        // here.
        if (file is null || string.IsNullOrWhiteSpace(file.Id))
        {
            throw new InvalidDataException("Theme file has no id.");
        }

        ThemeDefinition? inherited = file.Base is null
            ? null
            : bases.FirstOrDefault(t => string.Equals(t.Id, file.Base, StringComparison.Ordinal));
        // A base that is named but not found is an error. In FromJson the base list is empty, so
        // any theme that names a base is rejected.
        if (file.Base is not null && inherited is null)
        {
            throw new InvalidDataException($"Theme '{file.Id}': base theme '{file.Base}' does not exist.");
        }

        var colors = new Dictionary<string, Color>(StringComparer.Ordinal);
        // Only the required tokens are kept. Extra colour keys in the file are ignored, and keys
        // must match a token's case exactly.
        foreach (string token in ThemeTokens.Required)
        {
            if (file.Colors is not null && file.Colors.TryGetValue(token, out string? text))
            {
                if (!Color.TryParse(text, out Color color))
                {
                    throw new InvalidDataException($"Theme '{file.Id}': token '{token}' is not a color.");
                }

                colors[token] = color;
            }
            else if (inherited is not null)
            {
                // A base theme went through this same loop, so it holds every required token.
                colors[token] = inherited.Colors[token];
            }
            else
            {
                throw new InvalidDataException($"Theme '{file.Id}': token '{token}' is missing or not a color.");
            }
        }

        // Order and Description are never inherited: a missing order is 0 and a missing
        // description is empty. Name falls back to the id, and the remaining fields fall back to
        // the base before their defaults.
        return new ThemeDefinition(
            file.Id,
            file.Order,
            file.Name ?? file.Id,
            file.Description ?? string.Empty,
            file.Dark ?? inherited?.IsDark ?? false,
            file.Rounding ?? inherited?.Rounding ?? 1,
            file.Glow ?? inherited?.Glow ?? false,
            colors,
            file.Style ?? inherited?.Style ?? "default");
    }

    private sealed class ThemeFile
    {
        public string? Id { get; set; }

        public int Order { get; set; }

        public string? Name { get; set; }

        public string? Description { get; set; }

        public string? Base { get; set; }

        public bool? Dark { get; set; }

        public double? Rounding { get; set; }

        public bool? Glow { get; set; }

        public string? Style { get; set; }

        /// <summary>
        /// Property names match case-insensitively, but the colour keys inside this dictionary do
        /// not.
        /// </summary>
        public Dictionary<string, string>? Colors { get; set; }
    }

    /// <summary>Metadata context for <see cref="ThemeFile"/>.</summary>
    [JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip)]
    [JsonSerializable(typeof(ThemeFile))]
    private sealed partial class ThemeJsonContext : JsonSerializerContext;
}
