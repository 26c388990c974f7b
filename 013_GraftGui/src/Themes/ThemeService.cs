using Graft.Application.Settings;
using Microsoft.Extensions.Logging;

namespace Graft.Gui.Themes;

/// <summary>
/// The one place owning the current theme: it picks one of the themes the
/// catalog supplies, keeps it in the user settings across runs and tells the
/// rest of the application about it.
/// </summary>
public sealed partial class ThemeService
{
    public event EventHandler? ThemesChanged;
    public event EventHandler? Changed;

 private readonly ThemeCatalog _catalog;
 private readonly UserSettingsStore _store;
 private readonly ILogger<ThemeService> _logger;

 public ThemeService(ThemeCatalog catalog, UserSettingsStore store, ILogger<ThemeService> logger)
    {
        _catalog = catalog;
        _store = store;
        _logger = logger;
        // The stored id may name a theme the catalog no longer supplies; a missing id falls back
        // to the default without a warning, an unknown one is logged first.
        var settings = store.Load();
        var current = catalog.Find(settings.Theme);
        if (current is null && settings.Theme is not null)
        {
            LogUnknownTheme(settings.Theme, catalog.Default.Id);
        }

        Current = current ?? catalog.Default;

        LogLoaded(Current.Id, catalog.Themes.Count);
        // The subscription lives as long as the catalog, so this service is kept alive by it.
        catalog.Changed += (_, _) => OnCatalogChanged();
    }

    /// <summary>All themes currently supplied by the catalog.</summary>
    public IReadOnlyList<ThemeDefinition> Themes => _catalog.Themes;

    /// <summary>The active theme.</summary>
    public ThemeDefinition Current { get; private set; }

    /// <summary>Switches themes, remembers the choice and tells subscribers. False if the id is unknown.</summary>
    public bool Select(string id)
    {
        var theme = _catalog.Find(id);
        if (theme is null)
        {
            LogUnknownTheme(id, Current.Id);
            return false;
        }

        // Reselecting the active theme reports success but neither saves nor raises Changed.
        if (ReferenceEquals(theme, Current))
        {
            return true;
        }

        Current = theme;
        LogSelected(theme.Id);
        // Saving happens before Changed so subscribers that reload settings already see the new
        // id.
        Save();
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    private void OnCatalogChanged()
    {
        // A supplied theme may have arrived or disappeared since last time.
        var stored = _store.Load().Theme;
        // The saved choice wins if it has come back, then the active theme if it survived, else
        // the default; a theme picked while saving failed is kept this way.
        var theme = _catalog.Find(stored) ?? _catalog.Find(Current.Id) ?? _catalog.Default;

        // ThemesChanged is raised before Changed so listeners rebuild their lists before looking
        // up the new current theme in them.
        ThemesChanged?.Invoke(this, EventArgs.Empty);

        // Nothing is saved here, so a theme that vanished only temporarily is restored once its
        // supplier returns.
        if (!ReferenceEquals(theme, Current))
        {
            Current = theme;
            LogSelected(theme.Id);
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    private void Save()
    {
        try
        {
            var settings = _store.Load();
            _store.Save(settings with { Theme = Current.Id });
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            LogSaveFailed(Current.Id, exception);
        }
    }

    [LoggerMessage(EventId = 8100, EventName = "Gui.ThemeLoaded", Level = LogLevel.Information, Message = "Theme {Theme} restored, {Count} themes available")]
    private partial void LogLoaded(string theme, int count);

    [LoggerMessage(EventId = 8101, EventName = "Gui.ThemeUnknown", Level = LogLevel.Warning, Message = "Theme {Requested} does not exist, keeping {Current}")]
    private partial void LogUnknownTheme(string requested, string current);

    [LoggerMessage(EventId = 8102, EventName = "Gui.ThemeSelected", Level = LogLevel.Information, Message = "Theme {Theme} selected")]
    private partial void LogSelected(string theme);

    [LoggerMessage(EventId = 8104, EventName = "Gui.ThemeSaveFailed", Level = LogLevel.Warning, Message = "Could not save theme {Theme} to the settings")]
    private partial void LogSaveFailed(string theme, Exception exception);
}
