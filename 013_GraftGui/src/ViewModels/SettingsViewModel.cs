/*
 * Backs the Settings window, whose sections are selected by SectionIndex 0 to 8. Each edited value
 * goes through Save, which reloads the stored settings, applies one change and writes them back.
 * Scale, language and diagnostic mode also apply live through the localizer or the main window.
 * The Git section lists discovered and manually validated installations, and the selected path is
 * saved for the next start. RestartNeeded compares that choice with the Git currently running. The
 * About view model is built on the first visit to its tab.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Graft.Application.Settings;
using Graft.Core.Git;
using Graft.Gui.Localization;
using Graft.Gui.Mvvm;
using Graft.Gui.Services;
using Graft.Gui.Themes;

namespace Graft.Gui.ViewModels;

/// <summary>The real Settings window: scale, theme, language and the Git
/// override.</summary>
public sealed class SettingsViewModel : ViewModelBase
{
    /// <summary>
    /// Settings are re-read from the store on every access rather than cached here.
    /// </summary>
    private readonly UserSettingsStore _store;
    private readonly MainWindowViewModel _main;
    private readonly GitInstanceDiscovery _discovery;
    /// <summary>
    /// Parallel to Scales: index i of one is index i of the other, so the two must keep the same
    /// length and order.
    /// </summary>
    private static readonly double[] _scaleValues = { 0.9, 1.0, 1.1, 1.25, 1.5 };
    private int _sectionIndex;
    private LanguageItem _language;

    public string VersionText { get; } = "Graft " + AppVersion.Text(typeof(SettingsViewModel).Assembly);

    public IReadOnlyList<string> Scales { get; } = new[] { "90%", "100%", "110%", "125%", "150%" };

    /// <summary>Every application shortcut bound on the main window — shown in
    /// the Shortcuts tab so the bindings are discoverable, with no remapping yet.</summary>
    public IReadOnlyList<ShortcutItem> Shortcuts { get; } =
    [
        new("Ctrl+K", "Edit.FindFile"),
        new("Ctrl+O", "File.OpenRepository"),
        new("Ctrl+,", "File.Settings"),
        new("Ctrl+1", "View.Changes"),
        new("Ctrl+2", "View.History"),
        new("Ctrl+3", "View.Branches"),
        new("Ctrl+4", "View.Stash"),
        new("Ctrl+5", "View.PullRequests"),
        new("Ctrl+6", "View.Pipelines"),
        new("Ctrl+7", "View.Locks"),
        new("Alt+←", "View.Back"),
        new("Alt+→", "View.Forward"),
        new("F5", "View.Refresh"),
        new("Ctrl+Enter", "Commit.Commit"),
        new("Ctrl+`", "Terminal.Toggle"),
        new("Esc", "Common.Close"),
    ];

    /// <summary>
    /// Filled by DiscoverAsync and by manual validation, both through AddInstance, which merges
    /// entries with the same full path.
    /// </summary>
    public ObservableCollection<GitInstanceItem> GitInstances { get; } = new();

    public SettingsViewModel(
        UserSettingsStore store,
        ThemesViewModel themes,
        MainWindowViewModel main,
        GitInstanceDiscovery discovery,
        string? currentGitPath)
    {
        _store = store;
        _main = main;
        _discovery = discovery;
        Themes = themes;
        CurrentGitPath = currentGitPath;
        Languages = new LanguageItem[]
        {
            new("en", "English"),
            new("ru", "Русский"),
        };
        // Falls back to the first entry when the localizer's current language is not listed.
        _language = Languages.FirstOrDefault(l => l.Code == Localizer.Current.Language) ?? Languages[0];
        DiscoverGitCommand = new AsyncRelayCommand(DiscoverAsync);
        // Enabled only for a non-blank manual path; the ManualGitPath setter re-raises
        // CanExecuteChanged.
        UseManualGitCommand = new AsyncRelayCommand(UseManualGitAsync, () => !string.IsNullOrWhiteSpace(_manualGitPath));
    }

    public int SectionIndex
    {
        get => _sectionIndex;
        set
        {
            // Negative values, such as a list reporting no selection with -1, are ignored, and the
            // flags are raised only on a real change.
            if (value >= 0 && SetProperty(ref _sectionIndex, value))
            {
                OnPropertyChanged(nameof(IsGeneral));
                OnPropertyChanged(nameof(IsAccounts));
                OnPropertyChanged(nameof(IsGit));
                OnPropertyChanged(nameof(IsLfs));
                OnPropertyChanged(nameof(IsModules));
                OnPropertyChanged(nameof(IsShortcuts));
                OnPropertyChanged(nameof(IsAdvanced));
                OnPropertyChanged(nameof(IsDebug));
                OnPropertyChanged(nameof(IsAbout));
                // About is announced only on entering section 8, because its getter builds the
                // view model there.
                if (value == AboutSection)
                {
                    OnPropertyChanged(nameof(About));
                }
                // Entering the Git section starts discovery without awaiting it, only while the
                // list is empty; if nothing was found, each later visit tries again.
                if (value == 2 && GitInstances.Count == 0)
                {
                    _ = DiscoverAsync();
                }
                // Lfs may be null, in which case nothing is refreshed.
                if (value == 3)
                {
                    // LFS is refreshed whenever its tab is opened.
                    Lfs?.RefreshAsync();
                }
            }
        }
    }

    /// <summary>
    /// Must stay equal to the index used by IsAbout and by the About getter.
    /// </summary>
    public const int AboutSection = 8;

    private AboutViewModel? _about;

    public bool IsGeneral => _sectionIndex == 0;
    public bool IsAccounts => _sectionIndex == 1;
    public bool IsGit => _sectionIndex == 2;
    public bool IsLfs => _sectionIndex == 3;
    public bool IsModules => _sectionIndex == 4;
    public bool IsShortcuts => _sectionIndex == 5;
    public bool IsAdvanced => _sectionIndex == 6;
    public bool IsDebug => _sectionIndex == 7;
    public bool IsAbout => _sectionIndex == AboutSection;

    /// <summary>Built on demand, when the About tab is first opened.</summary>
    public AboutViewModel About => _sectionIndex == AboutSection
        ? _about ??= new AboutViewModel(AboutViewModel.CurrentEnvironment(), LogDirectory, AppDataDirectory.Current) { Updates = _main.Updates }
        : _about!;

    /// <summary>
    /// Optional sections, set at construction and null when not supplied.
    /// </summary>
    public LfsSettingsViewModel? Lfs { get; init; }

    public ModulesViewModel? Modules { get; init; }

    public FontTrialViewModel? Fonts { get; init; }

    public AccountsViewModel? Accounts { get; init; }
    public ThemesViewModel Themes { get; }
    public IReadOnlyList<LanguageItem> Languages { get; }

    public int ScaleIndex
    {
        get
        {
            // UiScale is matched within 0.001; a scale not in the table, such as 1.3, is shown as
            // index 1 (100%).
            int i = Array.FindIndex(_scaleValues, value => Math.Abs(value - _main.UiScale) < 0.001);
            return i < 0 ? 1 : i;
        }
        set
        {
            // Indexes out of range or equal to the current one are ignored; otherwise, for
            // example, index 3 sets UiScale to 1.25 live and then saves it.
            if (value < 0 || value >= _scaleValues.Length || value == ScaleIndex)
            {
                return;
            }
            _main.UiScale = _scaleValues[value];
            Save(s => s with { UiScale = _scaleValues[value] });
            OnPropertyChanged(nameof(ScaleIndex));
        }
    }

    public LanguageItem Language
    {
        get => _language;
        set
        {
            // A null or unchanged language is ignored; otherwise the UI switches at once and the
            // code is saved.
            if (value is null || !SetProperty(ref _language, value))
            {
                return;
            }
            Localizer.Current.SetLanguage(value.Code);
            Save(s => s with { Language = value.Code });
        }
    }

    /// <summary>
    /// Starts empty, so UseManualGitCommand is disabled until a path is typed.
    /// </summary>
    private string? _manualGitPath = string.Empty;

    public string? CurrentGitPath { get; }

    private bool _isDiscovering;

    public bool IsDiscovering
    {
        get => _isDiscovering;
        private set => SetProperty(ref _isDiscovering, value);
    }

    private GitInstanceItem? _selectedGit;

    public GitInstanceItem? SelectedGit
    {
        get => _selectedGit;
        set
        {
            // An unchanged value or one without a path saves nothing; DiscoverAsync assigns the
            // field directly, which also avoids saving.
            if (!SetProperty(ref _selectedGit, value) || value?.Path is null)
            {
                return;
            }
            // The new selection takes effect after restart.
            Save(s => s with { GitExecutablePath = value.Path });
            OnPropertyChanged(nameof(RestartNeeded));
        }
    }

    public bool RestartNeeded
    {
        get
        {
            string? chosen = _selectedGit?.Path;
            // True when the choice differs from the running Git by full path, case-insensitive
            // only on Windows, or when the running path is unknown; false with no selection.
            return chosen is not null && (CurrentGitPath is null || !string.Equals(
                System.IO.Path.GetFullPath(chosen),
                System.IO.Path.GetFullPath(CurrentGitPath),
                System.OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal));
        }
    }

    public AsyncRelayCommand DiscoverGitCommand { get; }

    public string? ManualGitPath
    {
        get => _manualGitPath;
        set
        {
            if (SetProperty(ref _manualGitPath, value))
            {
                UseManualGitCommand.RaiseCanExecuteChanged();
            }
        }
    }

    private string? _manualGitMessage;

    public string? ManualGitMessage
    {
        get => _manualGitMessage;
        private set
        {
            if (SetProperty(ref _manualGitMessage, value))
            {
                OnPropertyChanged(nameof(HasManualGitMessage));
            }
        }
    }

    public bool HasManualGitMessage => _manualGitMessage is not null;

    private bool _manualGitFailed;

    public bool ManualGitFailed
    {
        get => _manualGitFailed;
        private set => SetProperty(ref _manualGitFailed, value);
    }

    public AsyncRelayCommand UseManualGitCommand { get; }

    private async Task UseManualGitAsync()
    {
        // Whitespace and then surrounding double quotes are trimmed, so a quoted path pasted from
        // a shell is accepted.
        GitInstance instance = await _discovery.ValidateAsync(_manualGitPath!.Trim().Trim('"')).ConfigureAwait(true);
        // A missing or too-old executable only sets the failure message; the list and the
        // selection stay unchanged.
        if (instance.Path is null)
        {
            ShowManual(Localizer.Current["Settings.GitManualNotFound"], failed: true);
            return;
        }

        if (!instance.MeetsMinimum)
        {
            ShowManual(Localizer.Current["Settings.GitManualUnusable"], failed: true);
            return;
        }

        // Selecting through the property saves the path; clearing the field then disables the
        // command again.
        GitInstanceItem item = AddInstance(instance);
        SelectedGit = item;
        ManualGitPath = string.Empty;
        ShowManual(Localizer.Current.Format("Settings.GitManualAdded", item.Version), failed: false);
    }

    private void ShowManual(string message, bool failed)
    {
        // The failure flag is set before the message so the message is never shown with the wrong
        // style.
        ManualGitFailed = failed;
        ManualGitMessage = message;
    }

    private GitInstanceItem AddInstance(GitInstance instance)
    {
        // Validation is asynchronous, so a second validation of a path already listed
        // must never duplicate the entry.
        GitInstanceItem? existing = GitInstances.FirstOrDefault(i => SamePath(i.Path, instance.Path));
        if (existing is not null)
        {
            return existing;
        }

        // A missing version is shown as "?"; callers pass only instances whose Path is non-null.
        GitInstanceItem item = new(instance.Path!, instance.Version?.ToString() ?? "?", instance.MeetsMinimum);
        GitInstances.Add(item);
        return item;
    }

    /// <summary>
    /// Full-path comparison, case-insensitive only on Windows; the same rule as in RestartNeeded.
    /// </summary>
    private static bool SamePath(string? a, string b) => string.Equals(
        System.IO.Path.GetFullPath(a!),
        System.IO.Path.GetFullPath(b),
        System.OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    /// <summary>Logs the user can keep and send with a report.</summary>
    public string LogDirectory => _main.LogDirectory;

    /// <summary>The diagnostic log level, raised for this session and saved as the level the next start logs at.</summary>
    public bool DiagnosticMode
    {
        get => _main.DiagnosticMode;
        set
        {
            // Applied to the running session first, then saved as Trace or Information for the
            // next start.
            _main.DiagnosticMode = value;
            Save(s => s with { Logging = s.Logging with { MinimumLevel = value ? Microsoft.Extensions.Logging.LogLevel.Trace : Microsoft.Extensions.Logging.LogLevel.Information } });
            OnPropertyChanged(nameof(DiagnosticMode));
        }
    }

    /// <summary>The self-updater: its feed address and automatic checks (the Advanced section).</summary>
    public UpdatesViewModel? Updates => _main.Updates;

    private async Task DiscoverAsync()
    {
        // Reset in the finally block, so the busy flag clears even if discovery throws.
        IsDiscovering = true;
        try
        {
            IReadOnlyList<GitInstance> found = await _discovery.DiscoverAsync();
            // Rebuilt from scratch on each run; duplicates among the found installations merge in
            // AddInstance.
            GitInstances.Clear();
            foreach (GitInstance instance in found.Where(i => i.Path is not null))
            {
                AddInstance(instance);
            }
            // The chosen setting or the current Git may live outside the discovered
            // spots: validate and surface both.
            string? saved = _store.Load().GitExecutablePath;
            foreach (string? chosen in new[] { saved, CurrentGitPath })
            {
                // Blank paths and paths already listed are skipped, so each is validated at most
                // once per run.
                if (string.IsNullOrWhiteSpace(chosen)
                    || GitInstances.Any(i => SamePath(i.Path, chosen)))
                {
                    continue;
                }
                GitInstance explicitInstance = await _discovery.ValidateAsync(chosen!);
                if (explicitInstance is not null && explicitInstance.Path is not null)
                {
                    AddInstance(explicitInstance);
                }
            }

            // Select the saved choice if listed, otherwise the running Git (matching its
            // full path).
            string? currentSaved = _store.Load().GitExecutablePath;
            // Prefers the saved path; otherwise the first entry equal to the running Git; null if
            // neither is listed. The field is assigned directly, so nothing is saved, and the
            // change is announced by hand.
            _selectedGit = GitInstances.FirstOrDefault(i => currentSaved is not null && SamePath(i.Path, currentSaved))
                ?? GitInstances.FirstOrDefault(i => !RestartNeededFor(i.Path));
            OnPropertyChanged(nameof(SelectedGit));
        }
        finally
        {
            IsDiscovering = false;
        }
    }

    /// <summary>Whether the path differs from the running Git's (full-path comparison).</summary>
    private bool RestartNeededFor(string? path) => CurrentGitPath is null || !string.Equals(
        System.IO.Path.GetFullPath(path!),
        System.IO.Path.GetFullPath(CurrentGitPath),
        System.OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    /// <summary>Close hides to the tray instead of exiting; persisted so the
    /// choice survives restart. Read at toggle time — nothing to apply live.</summary>
    public bool CloseToTray
    {
        // Read from the store on every get; the setter compares against it, so an unchanged value
        // writes nothing.
        get => _store.Load().ClosesToTray;
        set
        {
            if (value == CloseToTray)
            {
                return;
            }
            Save(s => s with { CloseToTray = value });
            OnPropertyChanged(nameof(CloseToTray));
        }
    }

    private void Save(Func<UserSettings, UserSettings> change)
    {
        try
        {
            // Applying the change to freshly loaded settings keeps every other stored field as it
            // is on disk.
            _store.Save(change(_store.Load()));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _main.ReportError(Localizer.Current.Get("Settings.SaveFailed"));
        }
    }
}
