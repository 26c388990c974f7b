using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace Graft.Gui.Localization;

/// <summary>
/// The window's string tables. <see cref="Current"/> is the indexer the markup reads: an
/// <c>{Binding [help.select]}</c> sees a language change like any other property change. A key
/// missing from the current table falls back to English, then to the core library's texts.
/// </summary>
public sealed class Localizer : INotifyPropertyChanged
{
    /// <summary>The fallback language; its table must exist.</summary>
    public const string DefaultLanguage = "en";

    public string Language { get; private set; } = DefaultLanguage;

    /// <param name="tables">One string table per language, English among them.</param>
    private Localizer(IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> tables)
    {
        _tables = tables;
        _fallback = tables[DefaultLanguage];
        _current = _fallback;
    }

    private readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> _tables;
    private IReadOnlyDictionary<string, string> _current;
    private readonly IReadOnlyDictionary<string, string> _fallback;
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The languages with a table: English first, then the rest in ordinal order.</summary>
    public IReadOnlyList<string> Languages => [.. _tables.Keys.OrderBy(k => k == DefaultLanguage ? 0 : 1).ThenBy(k => k, StringComparer.Ordinal)];

    /// <summary>The text for <paramref name="key"/>; see <see cref="Get"/>.</summary>
    public string this[string key] => Get(key);

    /// <summary>The text for <paramref name="key"/> in the current language, else in English.</summary>
    /// <returns>The translation, else the core library's text for the key.</returns>
    public string Get(string key)
    {
        // Lookup order is current table, then English, then the core library; a key missing
        // everywhere still gets whatever the core library returns.
        if (!_current.TryGetValue(key, out var text) && !_fallback.TryGetValue(key, out text))
            return Core.Text.Texts.Get(key);
        return text;
    }

    /// <summary>The text for <paramref name="key"/>, formatted by the current culture.</summary>
    public string Format(string key, params object[] args) => string.Format(CultureInfo.CurrentCulture, Get(key), args);

    /// <summary>Russian pluralisation: <c>key.{one,few,many}</c> by <paramref name="count"/>'s form; every other language uses <c>.one</c>/<c>.other</c>.</summary>
    public string Plural(string key, long count)
    {
        // Only "ru" has three forms; every other language gets "one" for exactly 1 and "other" for
        // anything else, including 0 and -1.
        var form = Language == "ru" ? RussianForm(count) : count == 1 ? "one" : "other";
        return Format($"{key}.{form}", count);
    }

    /// <summary>Switches to <paramref name="language"/>, or to English when there is no table for it; the window's own localizer also switches the core library's texts.</summary>
    /// <returns>The language actually applied.</returns>
    public string SetLanguage(string language)
    {
        // A null or unknown language falls back to English rather than failing; the caller learns
        // which one was applied from the return value.
        var resolved = language is not null && _tables.ContainsKey(language) ? language : DefaultLanguage;
        // Runs before the early return below, so the core library's language is set even when this
        // localizer already had the requested one.
        if (this == Current)
            Core.Text.Texts.Language = resolved;
        if (resolved == Language)
            return resolved;
        Language = resolved;
        _current = _tables[resolved];
        // "Item[]" is the name that tells bindings to re-read every indexer value, so all {Binding
        // [key]} texts refresh at once.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Language)));
        return resolved;
    }

    /// <summary>The window's localizer, which the bindings read.</summary>
    public static Localizer Current { get; set; } = LoadEmbedded();

    /// <summary>Loads the tables shipped in the window's manifest: one file per language, its code the file name.</summary>
    public static Localizer LoadEmbedded()
    {
        var assembly = typeof(Localizer).Assembly;
        var tables = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal);
        foreach (var name in assembly.GetManifestResourceNames().Where(n => n.Contains(".Localization.Data.", StringComparison.Ordinal)))
        {
            // The language code is what follows ".Data." minus the extension, e.g.
            // "Graft.Gui.Localization.Data.ru.json" gives "ru".
            var language = Path.GetFileNameWithoutExtension(name)[(name.LastIndexOf(".Data.", StringComparison.Ordinal) + ".Data.".Length)..];
            tables[language] = Read(assembly, name);
        }
        // The constructor reads the English table unconditionally, so a build without it fails
        // here with a clear message.
        if (!tables.ContainsKey(DefaultLanguage))
            throw new InvalidDataException("The English string table is missing.");
        return new Localizer(tables);
    }

    /// <summary>The <c>key → text</c> rows of one embedded JSON document, ordinal on keys.</summary>
    /// <exception cref="InvalidDataException">Raised when the resource is missing.</exception>
    private static Dictionary<string, string> Read(System.Reflection.Assembly assembly, string name)
    {
        using var stream = assembly.GetManifestResourceStream(name) ?? throw new InvalidDataException(name);
        using var document = JsonDocument.Parse(stream, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
        var root = document.RootElement;
        // A JSON null value becomes an empty string, which counts as present and hides the English
        // fallback for that key.
        return root.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetString() ?? string.Empty, StringComparer.Ordinal);
    }

    /// <summary>Russian cardinal forms: one / few / many by the absolute count's last two digits and the last one.</summary>
    private static string RussianForm(long count)
    {
        // Taken mod 100 first, so 111 behaves like 11 ("many") and 21 like 1 ("one"); the absolute
        // value lets negative counts pick the same form.
        var abs = Math.Abs(count) % 100;
        var rest = abs % 10;
        // 11 to 14 are always "many"; otherwise a last digit of 1 is "one", 2 to 4 "few", the rest
        // "many". For example 22 is "few" and 25 "many".
        return (abs < 11 || abs > 14) && rest == 1 ? "one" : abs < 11 || abs > 14 ? rest is 2 or 3 or 4 ? "few" : "many" : "many";
    }
}

/// <summary>
/// Markup for a localised string: <c>{loc:T help.select}</c> or <c>{loc:T Key=help.select}</c>.
/// It resolves to a binding against <see cref="Localizer.Current"/>,
/// so the text follows a language change like every other property.
/// </summary>
public sealed class T : Avalonia.Markup.Xaml.MarkupExtension
{
    public T()
    {
    }

    /// <param name="key">The prose key of the translation.</param>
    public T(string key) => Key = key;

    /// <summary>The prose key of the translation.</summary>
    public string Key { get; set; } = string.Empty;

    /// <summary>
    /// The binding path "[key]" goes through the Localizer indexer, so it updates on the "Item[]"
    /// change that SetLanguage raises.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) =>
        new Avalonia.Data.Binding("[" + Key + "]") { Source = Localizer.Current, Mode = Avalonia.Data.BindingMode.OneWay };
}
