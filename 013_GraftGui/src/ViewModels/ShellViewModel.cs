using System.Windows.Input;
using Graft.Application.Navigation;
using Graft.Core.Git;
using Graft.Gui.Localization;
using Graft.Gui.Modules;
using Graft.Gui.Mvvm;
using Graft.Gui.Services;
using Graft.Gui.Themes;
using Graft.Sdk;

namespace Graft.Gui.ViewModels;

/// <summary>The window shell — navigation rail plus the active section's view model.</summary>
public sealed class ShellViewModel : ViewModelBase
{
    /// <summary>The built-in sections' positions in the rail.</summary>
    public const int ChangesIndex = 0;
    public const int HistoryIndex = 1;
    public const int BranchesIndex = 2;
    public const int StashIndex = 3;
    public const int PullRequestsIndex = 4;
    public const int PipelinesIndex = 5;
    public const int LocksIndex = 6;
    /// <summary>How many of <see cref="SelectedSectionIndex"/>'s values belong to
    /// the built-in sections; everything from here up indexes
    /// <see cref="ModuleSections"/>, in registration order.</summary>
    public const int BuiltInSectionCount = 7;

    /// <summary>The Settings page opened by <see cref="OpenSettingsCommand"/>.</summary>
    public const int SettingsGeneralIndex = 0;
    /// <summary>The Settings page opened by <see cref="OpenAccountsCommand"/>.</summary>
    public const int SettingsAccountsIndex = 1;

    /// <summary>
    /// Must list the same keys in the same order as the *Index constants, because a section's
    /// position here is its SelectedSectionIndex and its key in navigation history.
    /// </summary>
    private static readonly string[] _builtInSections =
        ["changes", "history", "branches", "stash", "pull-requests", "pipelines", "locks"];

    /// <summary>
    /// One key per selectable index: built-ins first, then "module:" plus each module section's Id,
    /// so _sections[i] names index i.
    /// </summary>
    private readonly string[] _sections;
    private readonly ModuleUi _modules;
    private readonly MainWindowViewModel _main;
    private readonly TerminalLauncher _terminal;
    private readonly Graft.Application.Navigation.NavigationHistory _navigation = new(100);
    private int _selectedSectionIndex;
    private string? _dismissedMessage;
    private bool _navigating;
    private string _gitVersionText = string.Empty;

    public ShellViewModel(
        MainWindowViewModel main,
        ThemesViewModel themes,
        TerminalLauncher terminal,
        ModuleUi? modules = null)
    {
        _main = main;
        _terminal = terminal;
        _modules = modules;
        ModuleSections = modules?.Sections ?? Array.Empty<ModuleSectionItem>();
        List<string> keys = new(_builtInSections);
        // Modules append in registration order, which keeps index BuiltInSectionCount + n pointing
        // at ModuleSections[n].
        keys.AddRange(ModuleSections.Select(s => "module:" + s.Id));
        _sections = keys.ToArray();
        Themes = themes;

        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
        DismissMessageCommand = new RelayCommand(DismissMessage);
        ShowChangesCommand = new RelayCommand(() => SelectedSectionIndex = ChangesIndex);
        ShowHistoryCommand = new RelayCommand(() => SelectedSectionIndex = HistoryIndex);
        ShowLocksCommand = new RelayCommand(() => SelectedSectionIndex = LocksIndex);
        ShowBranchesCommand = new RelayCommand(() => SelectedSectionIndex = BranchesIndex);
        ShowStashCommand = new RelayCommand(() => SelectedSectionIndex = StashIndex);
        ShowPullRequestsCommand = new RelayCommand(() => SelectedSectionIndex = PullRequestsIndex);
        ShowPipelinesCommand = new RelayCommand(() => SelectedSectionIndex = PipelinesIndex);
        OpenTerminalCommand = new RelayCommand(OpenTerminal, () => _main.HasRepository);
        ToggleConsoleCommand = new RelayCommand(
            () => _main.Terminal?.ToggleCommand.Execute(null),
            () => _main.HasRepository && _main.Terminal is not null);
        // Only wired when the main view model has a terminal. External sessions then use the same
        // launcher and error report as OpenTerminalCommand.
        if (main.Terminal is { } term)
        {
            // External sessions launch the user's terminal in the repository folder.
            term.OpenExternal = OpenTerminal;
        }
        OpenSettingsCommand = new RelayCommand(() => SettingsRequested?.Invoke(this, SettingsGeneralIndex));
        OpenAccountsCommand = new RelayCommand(() => SettingsRequested?.Invoke(this, SettingsAccountsIndex));
        OpenAboutCommand = new RelayCommand(() => AboutRequested?.Invoke(this, EventArgs.Empty));
        OpenLicenseCommand = new RelayCommand(() => LicenseRequested?.Invoke(this, EventArgs.Empty));
        OpenLogsFolderCommand = new RelayCommand(() => OpenFolder(_main.LogDirectory));
        OpenRepositoryFolderCommand = new RelayCommand(
            () => OpenFolder(_main.RepositoryPath), () => _main.HasRepository);
        ExitCommand = new RelayCommand(() => ExitRequested?.Invoke(this, EventArgs.Empty));
        BackCommand = new AsyncRelayCommand(() => GoAsync(_navigation.Back()));
        ForwardCommand = new AsyncRelayCommand(() => GoAsync(_navigation.Forward()));
        Palette = new CommandPaletteViewModel(BuildPaletteItems);

        _main.PropertyChanged += OnMainChanged;
        // The repository labels come from localized text when no repository is open, so they are
        // raised again on a language change.
        Localizer.Current.PropertyChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(RepositoryName));
            OnPropertyChanged(nameof(RepositoryToolTip));
        };
    }

    /// <summary>Raised to open Settings for the given row (a <c>SettingsGeneralIndex</c> /
    /// <c>SettingsAccountsIndex</c>).</summary>
    public event EventHandler<int>? SettingsRequested;

    /// <summary>Open Settings straight on the Accounts page.</summary>
    public RelayCommand OpenAccountsCommand { get; }

    /// <summary>Raised to open the About dialog.</summary>
    public event EventHandler? AboutRequested;

    /// <summary>Raised to open the licence window.</summary>
    public event EventHandler? LicenseRequested;

    /// <summary>Raised by the File menu's Exit command; the window owns the actual close.</summary>
    public event EventHandler? ExitRequested;

    /// <summary>The theme picker.</summary>
    public ThemesViewModel Themes { get; }

    /// <summary>The sections contributed by modules. The rail renders them after its built-ins.</summary>
    public IReadOnlyList<ModuleSectionItem> ModuleSections { get; }

    /// <summary>Whether the active section comes from a module rather than a
    /// built-in — the window shows its module-section host instead of its
    /// built-in slot then.</summary>
    public bool IsModuleSection => _selectedSectionIndex >= BuiltInSectionCount
        && _selectedSectionIndex - BuiltInSectionCount < ModuleSections.Count;

    /// <summary>The active section's place in <see cref="ModuleSections"/>, -1 while a built-in one
    /// shows, so the rail's module list lets go of its pick and the same section can be picked again.</summary>
    public int SelectedModuleIndex
    {
        get => IsModuleSection ? _selectedSectionIndex - BuiltInSectionCount : -1;
        set
        {
            if (value >= 0)
                SelectedSectionIndex = BuiltInSectionCount + value;
        }
    }

    /// <summary>The active module section's root view, or null — the window's
    /// module-section host displays it.</summary>
    public object? ModuleSectionView => IsModuleSection
        ? ModuleSections[_selectedSectionIndex - BuiltInSectionCount].View
        : null;

    public BranchPopoverViewModel Popover => _main.Popover;

    /// <summary>The command palette.</summary>
    public CommandPaletteViewModel Palette { get; }

    public AsyncRelayCommand OpenRepositoryCommand => _main.OpenRepositoryCommand;

    public AsyncRelayCommand RefreshCommand { get; }

    public RelayCommand DismissMessageCommand { get; }

    public RelayCommand ShowChangesCommand { get; }

    public RelayCommand ShowHistoryCommand { get; }

    public RelayCommand ShowLocksCommand { get; }

    public RelayCommand ShowBranchesCommand { get; }

    public RelayCommand ShowStashCommand { get; }

    public RelayCommand ShowPullRequestsCommand { get; }

    public RelayCommand ShowPipelinesCommand { get; }

    public RelayCommand OpenTerminalCommand { get; }

    public RelayCommand ToggleConsoleCommand { get; }

    public RelayCommand OpenSettingsCommand { get; }

    public RelayCommand OpenAboutCommand { get; }

    public RelayCommand OpenLicenseCommand { get; }

    public RelayCommand OpenLogsFolderCommand { get; }

    public RelayCommand OpenRepositoryFolderCommand { get; }

    public RelayCommand ExitCommand { get; }

    public AsyncRelayCommand BackCommand { get; }

    public AsyncRelayCommand ForwardCommand { get; }

    public int SelectedSectionIndex
    {
        get => _selectedSectionIndex;
        set
        {
            // Negative values are ignored. SetProperty returns false when the value is unchanged,
            // so picking the current section again raises nothing and records no duplicate entry.
            if (value < 0 || !SetProperty(ref _selectedSectionIndex, value))
            {
                return;
            }
            OnPropertyChanged(nameof(IsChanges));
            OnPropertyChanged(nameof(IsHistory));
            OnPropertyChanged(nameof(IsLocks));
            OnPropertyChanged(nameof(IsBranches));
            OnPropertyChanged(nameof(IsStash));
            OnPropertyChanged(nameof(IsPullRequests));
            OnPropertyChanged(nameof(IsPipelines));
            OnPropertyChanged(nameof(IsProSection));
            OnPropertyChanged(nameof(IsModuleSection));
            OnPropertyChanged(nameof(ModuleSectionView));
            OnPropertyChanged(nameof(SelectedModuleIndex));
            // Record runs after the change notifications, so the history stores the newly selected
            // section.
            Record();
            // The task is not awaited, so the setter returns at once while the History worktree
            // changes reload in the background.
            if (value == HistoryIndex && _main.HasRepository)
            {
                _main.History.RefreshWorktreeChangesAsync();
            }
        }
    }

    public bool IsChanges => _selectedSectionIndex == ChangesIndex;

    public bool IsHistory => _selectedSectionIndex == HistoryIndex;

    public bool IsLocks => _selectedSectionIndex == LocksIndex;

    public bool IsBranches => _selectedSectionIndex == BranchesIndex;

    public bool IsStash => _selectedSectionIndex == StashIndex;

    public bool IsPullRequests => _selectedSectionIndex == PullRequestsIndex;

    public bool IsPipelines => _selectedSectionIndex == PipelinesIndex;

    /// <summary>Any Pro section is selected — drives the rail's Pro styling.</summary>
    public bool IsProSection => IsPullRequests || IsPipelines;

    public string RepositoryName
    {
        get
        {
            string? path = _main.RepositoryPath;
            if (path is null)
            {
                return Localizer.Current.Get("Repository.None");
            }
            // Trailing separators are trimmed first, so "/src/repo/" gives "repo". A root path
            // like "/" gives an empty name, and the full path is shown instead.
            string? folder = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            return string.IsNullOrEmpty(folder) ? path : folder;
        }
    }

    public string RepositoryToolTip => _main.RepositoryPath ?? Localizer.Current.Get("Repository.OpenHint");

    public bool ShowMessage => _main.Message is not null && _main.Message != _dismissedMessage;

    /// <summary>
    /// The running Git version, shown in the window's status bar, e.g.
    /// <c>2.44.0.windows.1</c> — empty until the startup probe reports back.
    /// </summary>
    public string GitVersionText
    {
        get => _gitVersionText;
        // Null becomes empty so the status bar binding never gets null.
        set => SetProperty(ref _gitVersionText, value ?? string.Empty);
    }

    private void OnMainChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(MainWindowViewModel.RepositoryPath):
                OnPropertyChanged(nameof(RepositoryName));
                OnPropertyChanged(nameof(RepositoryToolTip));
                // CanExecute of these commands depends on HasRepository, so they are re-queried
                // when the path changes.
                OpenTerminalCommand.RaiseCanExecuteChanged();
                ToggleConsoleCommand.RaiseCanExecuteChanged();
                OpenRepositoryFolderCommand.RaiseCanExecuteChanged();
                // A repository load is navigation too: record the repo with the
                // section it opens on.
                Record();
                break;
            case nameof(MainWindowViewModel.Message):
                if (_main.Message is null)
                {
                    // A null message resets the dismissal, so the same text can show again if it
                    // comes back later.
                    _dismissedMessage = null;
                }
                OnPropertyChanged(nameof(ShowMessage));
                break;
        }
    }

    /// <summary>
    /// Record the selected section at the active repository. Nothing records
    /// before a repository is open, and navigation playback never re-enters it.
    /// </summary>
    private void Record()
    {
        // Returns when there is no repository, because every history entry is keyed by a
        // repository path.
        if (_navigating || _main.RepositoryPath is not { } repository)
        {
            return;
        }
        // Stores the section by key rather than by index, so playback looks up the section's
        // current index.
        _navigation.Navigate(new NavigationLocation(repository, _sections[_selectedSectionIndex], null));
    }

    /// <summary>
    /// Playback for back/forward: switches repository when the location is
    /// in another one, then selects the recorded section.
    /// </summary>
    private async Task GoAsync(NavigationLocation? location)
    {
        if (location is null)
        {
            return;
        }
        // Playback sets SelectedSectionIndex and may change the repository, and both would call
        // Record; the flag stops Back/Forward from pushing new entries onto the history they are
        // walking.
        _navigating = true;
        try
        {
            // Switching repository raises a RepositoryPath change, which lands in OnMainChanged
            // and then Record; the flag above keeps that from being recorded.
            if (location.Repository != _main.RepositoryPath)
            {
                await _main.ActivateAsync(location.Repository);
            }
            // IndexOf returns -1 when the recorded key is no longer in _sections, for example a
            // module section that is not registered now; Math.Max turns that into Changes (0).
            SelectedSectionIndex = Math.Max(0, Array.IndexOf(_sections, location.Section));
        }
        finally
        {
            // Reset in finally so that a failed activation does not leave recording turned off for
            // good.
            _navigating = false;
        }
    }

    private void OpenTerminal()
    {
        // Nothing happens when no repository is open. The error is reported only when the launcher
        // returns false.
        if (_main.RepositoryPath is { } path && ! _terminal.Open(path))
        {
            _main.ReportError(Localizer.Current.Get("Terminal.Failed"));
        }
    }


    private static void OpenFolder(string? folder) => ShellOpener.Open(folder);

    private void DismissMessage()
    {
        // Hides this exact message text only. A different message shows, while the same text
        // raised again stays hidden until Message goes null and clears this.
        _dismissedMessage = _main.Message;
        OnPropertyChanged(nameof(ShowMessage));
    }

    private async Task RefreshAsync()
    {
        if (!_main.HasRepository)
        {
            // Refreshing does nothing until a repository is open.
            return;
        }
        // Starts the History refresh before awaiting Changes so the two run at the same time. Both
        // are awaited before the command finishes.
        Task historyTask = _main.History.RefreshCommand.ExecuteAsync();
        await _main.Changes.RefreshAsync();
        await historyTask;
    }

    /// <summary>
    /// The palette's entries, rebuilt on each open against the current state:
    /// the repo's commands with their shortcut hints, the sections, and — when
    /// a repository is open — every branch to switch to or merge. Remote
    /// branches are offered for switching too.
    /// </summary>
    private List<PaletteItem> BuildPaletteItems()
    {
        List<PaletteItem> items = new();
        string command = Localizer.Current["Palette.Command"];
        string section = Localizer.Current["Palette.Section"];
        BranchesViewModel? branches = _main.Branches;

        void AddCommand(string label, string? shortcut, ICommand target) =>
            items.Add(new PaletteItem(label, command, shortcut, () => target.Execute(null)));

        if (_main.HasRepository)
        {
            AddCommand(Localizer.Current["Repository.Fetch"], null, branches.FetchCommand);
            AddCommand(Localizer.Current["Repository.Pull"], null, branches.PullCommand);
            AddCommand(Localizer.Current["Repository.Push"], null, branches.PushCommand);
            AddCommand(Localizer.Current["Sync.FastForward"], null, branches.FastForwardCommand);
            AddCommand(Localizer.Current["Branch.New"], null, branches.NewBranchCommand);
            AddCommand(Localizer.Current["Branch.NewWorktree"], null, branches.NewWorktreeCommand);
            if (_main.Stash is { } stash)
            {
                // Selects the Stash section first so the composer opens in view.
                items.Add(new PaletteItem(Localizer.Current["Palette.StashChanges"], command, null,
                    () =>
                    {
                        SelectedSectionIndex = StashIndex;
                        stash.OpenComposerCommand.Execute(null);
                    }));
            }
            AddCommand(Localizer.Current["Terminal.Toggle"], "Ctrl `", ToggleConsoleCommand);
            AddCommand(Localizer.Current["Repository.OpenTerminal"], null, OpenTerminalCommand);
            AddCommand(Localizer.Current["Repository.OpenFolder"], null, OpenRepositoryFolderCommand);
        }

        // Module commands, each gated by its own CanExecute.
        foreach (CommandContribution contribution in _modules?.Commands ?? Array.Empty<CommandContribution>())
        {
            // A contribution without CanExecute is always listed.
            if (contribution.CanExecute?.Invoke() ?? true)
            {
                items.Add(new PaletteItem(contribution.Title(), command, null, contribution.Execute));
            }
        }

        // The File menu's commands — always available.
        items.Add(new PaletteItem(Localizer.Current["File.OpenRepository"], command, "Ctrl O",
            () => OpenRepositoryCommand.Execute(null)));
        items.Add(new PaletteItem(Localizer.Current["File.Settings"], command, "Ctrl ,",
            () => OpenSettingsCommand.Execute(null)));
        items.Add(new PaletteItem(Localizer.Current["About.Title"], command, null,
            () => OpenAboutCommand.Execute(null)));
        items.Add(new PaletteItem(Localizer.Current["License.Title"], command, null,
            () => OpenLicenseCommand.Execute(null)));

        if (_main.HasRepository)
        {
            string[] viewKeys = ["View.Changes", "View.History", "View.Branches", "View.Stash",
                "View.PullRequests", "View.Pipelines", "View.Locks"];
            for (int index = 0; index < viewKeys.Length; index++)
            {
                // The copy is needed because a closure over the for-loop variable would see its
                // final value (7) when the item runs, not the value it had when the item was
                // added.
                int selection = index;
                // The hints read Ctrl 1 to Ctrl 7, following the order of viewKeys, which matches
                // the built-in section indices.
                items.Add(new PaletteItem(Localizer.Current[viewKeys[index]], section, "Ctrl " + (index + 1),
                    () => SelectedSectionIndex = selection));
            }
            for (int index = 0; index < ModuleSections.Count; index++)
            {
                // Module section n sits at BuiltInSectionCount + n, the same mapping
                // IsModuleSection uses.
                int selection = BuiltInSectionCount + index;
                items.Add(new PaletteItem(ModuleSections[index].Title, section, null,
                    () => SelectedSectionIndex = selection));
            }
            string branchCommand = Localizer.Current["Palette.Branch"];
            // The current branch is left out because switching to it does nothing. Remote branches
            // are offered for switching only; the merge list below covers local branches alone.
            foreach (BranchItem branch in branches.LocalBranches.Where(b => !b.IsCurrent).Concat(branches.RemoteBranches))
            {
                items.Add(new PaletteItem(
                    Localizer.Current.Format("Palette.SwitchTo", branch.Name),
                    branchCommand, null, () => branches.RequestSwitchAsync(branch)));
            }
            foreach (BranchItem branch in branches.LocalBranches.Where(b => !b.IsCurrent))
            {
                items.Add(new PaletteItem(
                    Localizer.Current.Format("Palette.MergeIntoCurrent", branch.Name),
                    branchCommand, null, () => branches.MergeIntoCurrentAsync(branch)));
            }
        }

        return items;
    }
}

/// <summary>A row of the keyboard shortcut summary — the key combination and its action (a localized resource key).</summary>
public sealed record ShortcutItem(string Keys, string ActionKey)
{
    /// <summary>The action, in the current language.</summary>
    public string Action => Localizer.Current[ActionKey];
}

/// <summary>A stash row — one <c>stash@{n}</c> entry, labelled by its relative date.</summary>
public sealed class StashItem : ViewModelBase
{
    private bool _isSelected;

    public StashItem(GitStashEntry entry, DateTimeOffset now)
    {
        Entry = entry;
        Title = StripGitPrefix(entry.Message);
        // Example: "stash@{0} · main". A stash with no branch shows the selector alone.
        Subtitle = entry.Branch is null ? entry.Selector : entry.Selector + " · " + entry.Branch;
        DateText = RelativeDate.ForList(entry.Date, now);
    }

    public GitStashEntry Entry { get; }

    public string Title { get; }

    /// <summary>The stash selector, with its branch — "stash@{0} · main".</summary>
    public string Subtitle { get; }

    /// <summary>When it was stashed, as relative text.</summary>
    public string DateText { get; }

    /// <summary>Bound by the stash list view.</summary>
    public bool IsSelected
    {
        get => _isSelected;
        internal set => SetProperty(ref _isSelected, value);
    }

    /// <summary>
    /// Git spells the message "On branch: message"; the branch is already
    /// shown in the subtitle, so the row keeps just the part the user wrote.
    /// </summary>
    private static string StripGitPrefix(string message)
    {
        if (message.StartsWith("On ", StringComparison.Ordinal))
        {
            int separator = message.IndexOf(": ", StringComparison.Ordinal);
            // Needs a non-empty branch name between "On " and ": ". For "On main: wip" the
            // separator is at 7 and the title is "wip". When the check fails, the message is kept
            // whole.
            if (separator > 3)
            {
                return message[(separator + 2)..];
            }
        }
        return message;
    }
}
