using Avalonia.Media;
using Graft.Gui.Localization;
using Graft.Gui.Mvvm;

namespace Graft.Gui.ViewModels;

/// <summary>
/// The live font trial lab: two named font slots (UI and Mono), picked from the fonts the
/// system reports. Changing a slot rewires the matching theme resource right away, so the
/// whole shell redraws in that font. Recommended faces get a star and sort to the top.
/// </summary>
public sealed class FontTrialViewModel : ViewModelBase
{
    /// <summary>Theme resource the UI slot writes — the default shell font.</summary>
    public const string UiResource = "Font.UI";

    /// <summary>Theme resource the Mono slot writes — diffs, code, editors.</summary>
    public const string MonoResource = "Font.Mono";

    /// <summary>Recommended faces for the UI slot.</summary>
    private static readonly string[] _uiCandidates =
    {
        "Inter", "Geist", "JetBrains Sans", "IBM Plex Sans", "Mona Sans",
        "Hubot Sans", "Segoe UI Variable Text",
    };

    /// <summary>Recommended faces for the Mono slot.</summary>
    private static readonly string[] _monoCandidates =
    {
        "JetBrains Mono", "Fira Code", "Cascadia Code", "Iosevka", "Monaspace Neon",
        "Monaspace Argon", "Commit Mono", "Geist Mono", "IBM Plex Mono", "Victor Mono",
        "Hack", "Source Code Pro",
    };

    /// <summary>Applies a font to a theme resource.</summary>
    private readonly Action<string, FontFamily> _apply;

    private string _uiFont;
    private string _monoFont;

    public FontTrialViewModel(IEnumerable<string> installed, Action<string, FontFamily> apply)
    {
        ArgumentNullException.ThrowIfNull(installed);
        _apply = apply;

        // Names are deduplicated case-insensitively, so the candidate lookups below can match at
        // most one installed name.
        List<string> names = installed
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The localized default label is both the first choice and the marker Family maps back to
        // the fallback, so it must read the same key.
        string defaultLabel = Localizer.Current["Fonts.Default"];
        var ui = new List<string> { defaultLabel };
        ui.AddRange(Ordered(names, _uiCandidates));
        UiFonts = [.. ui];
        var mono = new List<string> { defaultLabel };
        mono.AddRange(Ordered(names, _monoCandidates));
        MonoFonts = [.. mono];

        // Lists every recommended name that is not installed, and a name appearing in both
        // candidate lists would be listed twice; it is empty when all are installed.
        MissingCandidates = string.Join(
            ", ",
            _uiCandidates
                .Concat(_monoCandidates)
                .Where(c => !names.Contains(c, StringComparer.OrdinalIgnoreCase)));

        // Both slots start on the default.
        _uiFont = defaultLabel;
        _monoFont = defaultLabel;
    }

    /// <summary>UI slot choices: the system default first, then installed, recommended first.</summary>
    public IReadOnlyList<string> UiFonts { get; }

    /// <summary>Mono slot choices: the system default first, then installed, recommended first.</summary>
    public IReadOnlyList<string> MonoFonts { get; }

    /// <summary>Recommended fonts the OS does not have — shown so the gap is visible, not silent.</summary>
    public string MissingCandidates { get; }

    public bool HasMissing => MissingCandidates.Length > 0;

    public string UiFont
    {
        get => _uiFont;
        set
        {
            // Null is ignored, and re-picking the current font applies nothing because SetProperty
            // reports no change.
            if (value is not null && SetProperty(ref _uiFont, value))
            {
                _apply(UiResource, Family(value, FontFamily.Default));
                OnPropertyChanged(nameof(UiPreview));
            }
        }
    }

    public string MonoFont
    {
        get => _monoFont;
        set
        {
            if (value is not null && SetProperty(ref _monoFont, value))
            {
                // For the Mono resource, the default label maps to this monospace stack and not to
                // the system default.
                _apply(MonoResource, Family(value, new FontFamily("Cascadia Mono,Consolas,Menlo,DejaVu Sans Mono,monospace")));
                OnPropertyChanged(nameof(MonoPreview));
            }
        }
    }

    /// <summary>
    /// The preview falls back to FontFamily.Default, even for Mono, so it can differ from what the
    /// Mono setter applies.
    /// </summary>
    public FontFamily UiPreview => Family(_uiFont, FontFamily.Default);

    public FontFamily MonoPreview => Family(_monoFont, FontFamily.Default);

    /// <summary>Installed recommended fonts (starred, in recommendation order), then the other installed fonts.</summary>
    private static IEnumerable<string> Ordered(List<string> installed, string[] candidates) =>
        candidates
            .Where(c => installed.Contains(c, StringComparer.OrdinalIgnoreCase))
            .Select(c => "★ " + c)
            .ToList()
            .Concat(
                installed.Where(n => !candidates.Contains(n, StringComparer.OrdinalIgnoreCase)));

    /// <summary>Strips the star; the default label maps back to the fallback.</summary>
    private static FontFamily Family(string shown, FontFamily fallback)
    {
        // Strips the two-character "★ " prefix, so "★ Inter" becomes "Inter".
        string raw = shown.StartsWith("★ ", StringComparison.Ordinal) ? shown[2..] : shown;
        return raw == Localizer.Current["Fonts.Default"] ? fallback : new FontFamily(raw);
    }
}
