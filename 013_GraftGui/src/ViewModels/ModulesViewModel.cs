/*
 * Backs the Modules dialog: ModulesViewModel reads the ModuleHost's modules into two lists of
 * ModuleItem rows, custom modules in Own and all others in Official, and calls Fill to rebuild
 * both after every add, remove or install. Each row is handed callbacks into the dialog for
 * toggling and removal, so rows never reach the host themselves. An optional catalog fills the
 * Available list, once at construction and again after each install, and each catalog row is given
 * the version of the matching installed official module. Adding a custom folder takes two steps:
 * typing or browsing opens a warning, and ConfirmAdd performs the add.
 */
using System.Collections.ObjectModel;
using Graft.Application.Modules;
using Graft.Application.Parsers;
using Graft.Core.Formats.Plugins;
using Graft.Gui.Localization;
using Graft.Gui.Mvvm;
using Graft.Gui.Services;

namespace Graft.Gui.ViewModels;

/// <summary>One module row in the Modules dialog.</summary>
public sealed class ModuleItem : ViewModelBase
{
    /// <summary>
    /// Called only after IsEnabled actually changes; the dialog passes its SetEnabled so the host
    /// is updated with the module id.
    /// </summary>
    private readonly Action<ModuleItem, bool> _setEnabled;
    /// <summary>
    /// Starts from module.IsEnabled but is tracked separately afterwards, because the ModuleInfo
    /// held in Module is not updated when the user toggles.
    /// </summary>
    private bool _isEnabled;
    private bool _hasRestartNote;

    public ModuleItem(ModuleInfo module, Action<ModuleItem, bool> setEnabled, Action<ModuleItem> onRemove)
    {
        Module = module;
        _setEnabled = setEnabled;
        _isEnabled = module.IsEnabled;
        // CanRemove is evaluated whenever the command is queried, and onRemove receives this row
        // so the dialog knows which module to drop.
        RemoveCommand = new RelayCommand(() => onRemove(this), () => CanRemove);
    }

    public ModuleInfo Module { get; }
    public string Name => Module.Name;

    /// <summary>
    /// Extensions are joined with two spaces, so [".a", ".b"] reads ".a  .b"; a module with no
    /// extensions gives an empty string.
    /// </summary>
    public string ExtensionsText => Module.Extensions.Count != 0 ? string.Join("  ", Module.Extensions) : string.Empty;

    public string ContributionsText
    {
        get
        {
            // Only nonzero counts are added, so a module with 2 formats and 1 theme reads like "2
            // formats · 1 theme"; with nothing to report the result is empty, which
            // HasContributions relies on.
            var parts = new List<string>();
            var loc = Localizer.Current;
            if (Module.Formats.Count > 0)
                parts.Add(loc.Plural("Count.Formats", Module.Formats.Count));
            if (Module.Themes.Count > 0)
                parts.Add(loc.Plural("Count.Themes", Module.Themes.Count));
            // A null Locales collection is skipped just like an empty one.
            if (Module.Locales is { Count: > 0 } locales)
                parts.Add(loc.Plural("Count.Languages", locales.Count));
            // The code marker is left off for built-in modules even when they carry code.
            if (Module.HasCode && Module.Origin != ParserOrigin.BuiltIn)
                parts.Add(loc["Modules.HasCode"]);
            return string.Join(" · ", parts);
        }
    }
    public bool HasContributions => ContributionsText.Length > 0;

    public string OriginText
    {
        get
        {
            // Custom, and any origin other than BuiltIn and Official, is shown with the
            // "Modules.Own" label.
            var origin = Localizer.Current[Module.Origin switch
            {
                ParserOrigin.BuiltIn => "Modules.BuiltIn",
                ParserOrigin.Official => "Modules.Official",
                _ => "Modules.Own",
            }];
            var version = Module.Version;
            // The version is appended only when present, giving e.g. "Official · 1.2"; otherwise
            // only the origin label is shown.
            return string.IsNullOrEmpty(version) ? origin : origin + " · " + version;
        }
    }

    /// <summary>
    /// Built-in modules count as official here too; only Custom returns false.
    /// </summary>
    public bool IsOfficial => Module.Origin != ParserOrigin.Custom;
    public string? Folder => Module.Folder;
    public bool HasFolder => Module.Folder is not null;
    public string? Description => Module.Description;
    public bool HasDescription => !string.IsNullOrEmpty(Module.Description);
    public string? Problem => Module.Problem;
    public bool HasProblem => Module.Problem is not null;

    /// <summary>
    /// Built-in modules can never be removed; official ones always can, and custom ones only when
    /// they are not inside the data folder.
    /// </summary>
    public bool CanRemove => Module.Origin == ParserOrigin.Official
        || (Module.Origin == ParserOrigin.Custom && !Module.IsInDataFolder);

    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            // SetProperty returns false for an unchanged value, so setting the same state twice
            // neither touches the note nor calls the host.
            if (SetProperty(ref _isEnabled, value))
            {
                // The comparison is against the state the row was built with, so toggling back
                // clears the note, and modules without code never show it.
                HasRestartNote = Module.HasCode && value != Module.IsEnabled;
                _setEnabled(this, value);
            }
        }
    }

    public bool HasRestartNote { get => _hasRestartNote; private set => SetProperty(ref _hasRestartNote, value); }

    public RelayCommand RemoveCommand { get; }
}

/// <summary>The Modules dialog. Official modules are enabled and disabled in place; custom ones are
/// added by path and removed from the list.</summary>
public sealed class ModulesViewModel : ViewModelBase
{
    private readonly ModuleHost _modules;
    private readonly IFolderPicker _picker;
    private readonly ParserCatalog? _catalog;

    private string? _catalogText;
    private bool _isLoadingCatalog;
    private string _newPath = string.Empty;
    private string? _message;
    private bool _messageIsError;
    private bool _isWarningOpen;

    /// <summary>
    /// The catalog is optional; without one, the refresh command stays disabled and the catalog
    /// line shows the not-configured text.
    /// </summary>
    public ModulesViewModel(ModuleHost modules, IFolderPicker picker, ParserCatalog? catalog = null)
    {
        _modules = modules;
        _picker = picker;
        _catalog = catalog;
        // Refresh is allowed only while a catalog is configured and no load is running; the
        // IsLoadingCatalog setter re-raises this check.
        RefreshCatalogCommand = new AsyncRelayCommand(LoadCatalogAsync,
            () => _catalog?.IsConfigured == true && !_isLoadingCatalog);
        // Add only opens the warning panel; nothing reaches the host until ConfirmAddCommand runs
        // ConfirmAdd.
        AddCommand = new RelayCommand(() => IsWarningOpen = true, () => !string.IsNullOrWhiteSpace(_newPath));
        BrowseCommand = new AsyncRelayCommand(BrowseAsync);
        ConfirmAddCommand = new RelayCommand(ConfirmAdd);
        CancelAddCommand = new RelayCommand(() => IsWarningOpen = false);
        OpenFolderCommand = new RelayCommand(() => ShellOpener.Open(_modules.OfficialFolder));
        Fill();
        // Written to the field rather than the property, so no change notification is raised while
        // the object is still being built.
        _catalogText = Localizer.Current[_catalog?.IsConfigured == true ? "Modules.CatalogLoading" : "Modules.CatalogNotConfigured"];
        if (_catalog?.IsConfigured == true)
            _ = LoadCatalogAsync();
    }

    public ObservableCollection<CatalogModuleItem> Available { get; } = [];
    public ObservableCollection<ModuleItem> Official { get; } = [];
    public ObservableCollection<ModuleItem> Own { get; } = [];
    public bool HasAvailable => Available.Count > 0;
    public string? CatalogText
    {
        get => _catalogText;
        private set { if (SetProperty(ref _catalogText, value)) OnPropertyChanged(nameof(HasCatalogText)); }
    }
    public bool HasCatalogText => _catalogText is not null;
    public bool IsLoadingCatalog
    {
        get => _isLoadingCatalog;
        private set { if (SetProperty(ref _isLoadingCatalog, value)) RefreshCatalogCommand.RaiseCanExecuteChanged(); }
    }
    public AsyncRelayCommand RefreshCatalogCommand { get; }

    private async Task LoadCatalogAsync()
    {
        if (_catalog is null) return;
        // Setting this disables RefreshCatalogCommand for the whole fetch, so loads cannot overlap
        // through that command.
        IsLoadingCatalog = true;
        try
        {
            var result = await _catalog.FetchAsync(CancellationToken.None);
            // The list is cleared before success is checked, so a failed fetch leaves it empty
            // instead of showing the previous entries.
            Available.Clear();
            if (!result.Succeeded)
            {
                CatalogText = CatalogMessage(result.Status);
                return;
            }
            // Maps each installed official module id to its version, or an empty string when it
            // has none; catalog entries that are not installed get null from GetValueOrDefault.
            var installed = _modules.Modules.Where(m => m.Origin == ParserOrigin.Official)
                .ToDictionary(m => m.Id, m => m.Version ?? string.Empty, StringComparer.Ordinal);
            foreach (var entry in result.Entries)
                Available.Add(new CatalogModuleItem(entry, installed.GetValueOrDefault(entry.Id), InstallAsync));
            // A null text hides the catalog line whenever at least one entry is listed.
            CatalogText = Available.Count == 0 ? Localizer.Current["Modules.CatalogEmpty"] : null;
        }
        finally
        {
            // Runs on success, failure and the early return alike, so the refresh command is
            // re-enabled and HasAvailable is re-announced.
            IsLoadingCatalog = false;
            OnPropertyChanged(nameof(HasAvailable));
        }
    }

    private async Task InstallAsync(CatalogModuleItem item)
    {
        if (_catalog is null) return;
        // Marks the row busy for the duration of the download and install; it is cleared whatever
        // the status.
        item.IsBusy = true;
        var status = await _catalog.InstallAsync(item.Entry, CancellationToken.None);
        item.IsBusy = false;
        if (status == ParserCatalogStatus.Succeeded)
        {
            Message = Localizer.Current.Format("Modules.InstalledNow", item.Name, item.VersionText);
            MessageIsError = false;
        }
        else
        {
            Message = CatalogMessage(status);
            MessageIsError = true;
        }
        // Rebuilds the module lists and then reloads the catalog, so the newly installed module
        // shows up in both places with its installed version.
        Fill();
        await LoadCatalogAsync();
    }

    /// <summary>
    /// Any status not listed here, including unknown ones, gets the generic invalid-catalog text.
    /// </summary>
    private static string CatalogMessage(ParserCatalogStatus status) => status switch
    {
        ParserCatalogStatus.NotConfigured => Localizer.Current["Modules.CatalogNotConfigured"],
        ParserCatalogStatus.Unreachable => Localizer.Current["Modules.CatalogUnreachable"],
        ParserCatalogStatus.BadSignature => Localizer.Current["Modules.CatalogBadSignature"],
        ParserCatalogStatus.Corrupted => Localizer.Current["Modules.ArchiveCorrupted"],
        ParserCatalogStatus.WriteFailed => Localizer.Current["Modules.WriteFailed"],
        _ => Localizer.Current["Modules.CatalogInvalid"],
    };
    /// <summary>True when at least one module was added by hand; tells whether that section is shown.</summary>
    public bool HasOwn => Own.Count > 0;

    /// <summary>What the entry box holds; the folder picker fills it.</summary>
    public string NewPath
    {
        get => _newPath;
        // Re-evaluates AddCommand, which stays disabled while the path is empty or only
        // whitespace.
        set { if (SetProperty(ref _newPath, value)) AddCommand.RaiseCanExecuteChanged(); }
    }

    /// <summary>True while the panel asking to confirm the folder is shown.</summary>
    public bool IsWarningOpen { get => _isWarningOpen; private set => SetProperty(ref _isWarningOpen, value); }

    /// <summary>The one result line of the last action; hidden when there is none yet.</summary>
    public string? Message
    {
        get => _message;
        private set { if (SetProperty(ref _message, value)) OnPropertyChanged(nameof(HasMessage)); }
    }
    /// <summary>True while there is a result line to show.</summary>
    public bool HasMessage => _message is not null;
    /// <summary>True when the result says the action failed, so the line reads as an error.</summary>
    public bool MessageIsError { get => _messageIsError; private set => SetProperty(ref _messageIsError, value); }

    public RelayCommand AddCommand { get; }
    public AsyncRelayCommand BrowseCommand { get; }
    public RelayCommand ConfirmAddCommand { get; }
    public RelayCommand CancelAddCommand { get; }
    /// <summary>Opens the official modules folder.</summary>
    public RelayCommand OpenFolderCommand { get; }

    private async Task BrowseAsync()
    {
        var picked = await _picker.PickFolderAsync(Localizer.Current["Modules.PickFolder"], CancellationToken.None);
        if (picked is not null)
        {
            NewPath = picked;
            // Picking a folder is the same intent as typing one, so it goes through the same warning.
            IsWarningOpen = true;
        }
    }

    private void ConfirmAdd()
    {
        // The warning panel closes before the add is attempted, whatever the outcome.
        IsWarningOpen = false;
        var result = _modules.AddCustom(_newPath);
        var loc = Localizer.Current;
        // Statuses that are not listed, such as an invalid module, fall to the last arm and show
        // the host's detail text.
        var (message, error) = result.Status switch
        {
            ModuleAddStatus.Added => (loc.Format("Modules.Added", result.Module?.Name ?? string.Empty), false),
            ModuleAddStatus.NotFound => (loc["Modules.NotFound"], true),
            ModuleAddStatus.NoManifest => (loc["Modules.NoManifest"], true),
            ModuleAddStatus.Duplicate => (loc.Format("Modules.Duplicate", result.Detail ?? string.Empty), true),
            _ => (loc.Format("Modules.Invalid", result.Detail ?? string.Empty), true),
        };
        Message = message;
        MessageIsError = error;
        // The path is kept after a failure so it can be corrected and confirmed again.
        if (result.Status == ModuleAddStatus.Added)
            NewPath = string.Empty;
        Fill();
    }

    private void SetEnabled(ModuleItem item, bool enabled)
    {
        _modules.SetEnabled(item.Module.Id, enabled);
        // Clears any earlier result line; the lists are not rebuilt here, so each row keeps its
        // own toggle state and restart note.
        Message = null;
    }

    private void Remove(ModuleItem item)
    {
        // Only removal of an official module reports a failure; other modules are removed by
        // folder, and one without a folder is left alone before the refresh.
        if (item.Module.Origin == ParserOrigin.Official)
        {
            // Uninstalling an official module removes its package.
            if (!_modules.RemoveOfficial(item.Module.Id))
            {
                Message = Localizer.Current["Modules.RemoveFailed"];
                MessageIsError = true;
            }
        }
        else if (item.Module.Folder is { } folder)
        {
            _modules.RemoveCustom(folder);
        }
        // Refreshes in every branch so the lists match the host after the attempt.
        Fill();
    }

    private void Fill()
    {
        // Rows are rebuilt from scratch, so row-local state such as HasRestartNote is lost on
        // every refresh.
        Official.Clear();
        Own.Clear();
        foreach (var module in _modules.Modules)
        {
            // Every row shares this dialog's SetEnabled and Remove as its callbacks.
            var item = new ModuleItem(module, SetEnabled, Remove);
            (module.Origin == ParserOrigin.Custom ? Own : Official).Add(item);
        }
        // Only HasOwn is re-announced because the Official list has no matching flag.
        OnPropertyChanged(nameof(HasOwn));
    }
}

/// <summary>One section of the Modules dialog: its header and the view filling it. Sections are added by
/// modules, which is why they are id-keyed and constructed through factory delegates: the model module
/// (Graft.Modules.Agents) registers its section without the Modules dialog ever referencing its types.</summary>
public sealed class ModuleSectionItem
{
    private readonly Func<string> _title;
    private readonly Func<string?>? _toolTip;
    /// <summary>
    /// Called at most once, the first time View is read.
    /// </summary>
    private readonly Func<object> _createView;
    /// <summary>
    /// Caches the created view so later reads return the same instance.
    /// </summary>
    private object? _view;

    public ModuleSectionItem(string id, Func<string> title, Func<string?>? toolTip, Func<object> createView)
    {
        // The id must be non-empty, and title and createView must be given; toolTip may be null,
        // in which case ToolTip reads null.
        ArgumentException.ThrowIfNullOrEmpty(id);
        ArgumentNullException.ThrowIfNull(title);
        ArgumentNullException.ThrowIfNull(createView);
        Id = id;
        _title = title;
        _toolTip = toolTip;
        _createView = createView;
    }

    public string Id { get; }

    /// <summary>Placed above the built-in modules section.</summary>
    public bool BeforeBuiltIn { get; init; }

    /// <summary>The header, resolved each time it is read, so it follows the current language.</summary>
    public string Title => _title();

    /// <summary>The section's header tooltip, or null when the section has none.</summary>
    public string? ToolTip => _toolTip?.Invoke();

    /// <summary>The view shown under the header, created on first use.</summary>
    public object View => _view ??= _createView();
}

/// <summary>
/// A record, so two items with the same Path and Source compare equal.
/// </summary>
public sealed record MergeChangeItem(string Path, string Source);
