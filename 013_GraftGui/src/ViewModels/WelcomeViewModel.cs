/*
 * Backs the welcome panel and its list of recent repositories. The panel opens in clone or create
 * mode. The URL, parent folder and folder name combine into TargetPath, and RunCommand stays
 * disabled until that path exists and, when cloning, a URL is set. RunAsync clones or creates at
 * that path under a cancellation source that CancelCommand reaches through a field, then hands the
 * path to the open callback. After a successful open, from a run or from a recent entry, the panel
 * closes and the recent list is rebuilt. WorkspaceListItem pairs a workspace id and name with a
 * command that passes the id to a switch callback.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Graft.Application.Workspaces;
using Graft.Core.Git;
using Microsoft.Extensions.Logging;
using Graft.Gui.Localization;
using Graft.Gui.Mvvm;
using Graft.Gui.Services;

namespace Graft.Gui.ViewModels
{
    public sealed class WorkspaceListItem
    {
        public WorkspaceListItem(string id, string name, bool isActive, Func<string, Task> switchTo)
        {
            Id = id;
            Name = name;
            IsActive = isActive;
            // The command passes the item's own id, so each entry switches only to its workspace.
            SwitchCommand = new AsyncRelayCommand(() => switchTo(Id));
        }

        public string Id { get; }
        public string Name { get; }
        public bool IsActive { get; }
        public AsyncRelayCommand SwitchCommand { get; }
    }

    /// <summary>
    /// Clone or create a repository, or reopen a recent one. Opening itself is left to the
    /// callback passed in, which receives the repository's path.
    /// </summary>
    public sealed partial class WelcomeViewModel : ViewModelBase
    {
        /// <summary>
        /// These values double as the mode tab indexes that ModeIndex binds to.
        /// </summary>
        private const int ModeClone = 0;
        private const int ModeCreate = 1;

        private readonly GitCloner _cloner;
        private readonly GitRepositoryCreator _creator;
        private readonly RecentRepositories _recent;
        private readonly IFolderPicker _picker;
        private readonly Func<string, Task> _open;
        private readonly ILogger<WelcomeViewModel> _logger;

        private int _modeIndex;
        private bool _isOpen;
        private string _url = string.Empty;
        private string _folderName = string.Empty;
        /// <summary>
        /// Starts at the user's documents folder until the user browses elsewhere.
        /// </summary>
        private string _parentFolder;
        private bool _isBusy;
        private string? _progressText;
        private string? _error;
        /// <summary>
        /// Set only while RunAsync is running, so CancelCommand can reach the source of the current
        /// run.
        /// </summary>
        private CancellationTokenSource? _cancellation;

        public WelcomeViewModel(
            GitCloner cloner,
            GitRepositoryCreator creator,
            RecentRepositories recent,
            IFolderPicker picker,
            Func<string, Task> open,
            ILogger<WelcomeViewModel> logger)
        {
            _cloner = cloner;
            _creator = creator;
            _recent = recent;
            _picker = picker;
            _open = open;
            _logger = logger;
            _parentFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

            // Both show commands go through Show, which reloads the clone sources only when
            // entering clone mode.
            ShowCloneCommand = new RelayCommand(() => Show(ModeClone));
            ShowCreateCommand = new RelayCommand(() => Show(ModeCreate));
            CloseCommand = new RelayCommand(() => IsOpen = false);
            BrowseCommand = new AsyncRelayCommand(BrowseAsync, () => !_isBusy);
            RunCommand = new AsyncRelayCommand(RunAsync, CanRun);
            // Cancel is enabled only while busy; the null check covers a press after the run has
            // already cleared the field.
            CancelCommand = new RelayCommand(() => _cancellation?.Cancel(), () => _isBusy);

            ReloadRecent();
        }

        public CloneSourcesViewModel? Sources { get; init; }

        public ObservableCollection<RecentRepositoryItem> Recent { get; } = new();
        public bool HasRecent => Recent.Count > 0;

        public RelayCommand ShowCloneCommand { get; }
        public RelayCommand ShowCreateCommand { get; }
        public RelayCommand CloseCommand { get; }
        public AsyncRelayCommand BrowseCommand { get; }
        public AsyncRelayCommand RunCommand { get; }
        public RelayCommand CancelCommand { get; }

        public bool IsOpen
        {
            get => _isOpen;
            set => SetProperty(ref _isOpen, value);
        }

        /// <summary>Index of the selected mode tab: clone or create.</summary>
        public int ModeIndex
        {
            get => _modeIndex;
            set
            {
                // Negative values are ignored, so -1 leaves the current mode in place. A real mode
                // change refreshes the two flags and RunCommand, and clears any earlier error.
                if (value >= 0 && SetProperty(ref _modeIndex, value))
                {
                    OnPropertyChanged(nameof(IsClone));
                    OnPropertyChanged(nameof(IsCreate));
                    RunCommand.RaiseCanExecuteChanged();
                    Error = null;
                }
            }
        }

        public bool IsClone => _modeIndex == ModeClone;
        public bool IsCreate => _modeIndex == ModeCreate;

        public string Url
        {
            get => _url;
            set
            {
                // The name derived from the old URL is captured before the change, so the check
                // below can tell whether the folder name was still following it.
                string previous = NameFromUrl(_url);
                if (SetProperty(ref _url, value?.Trim() ?? string.Empty))
                {
                    // Follow the URL while the user has left the folder name untouched, and stop
                    // the moment they take it over themselves.
                    if (_folderName.Length == 0 || _folderName == previous)
                    {
                        FolderName = NameFromUrl(_url);
                    }
                    RunCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public string ParentFolder
        {
            get => _parentFolder;
            set
            {
                // Null is treated as empty, which empties TargetPath and disables RunCommand.
                if (SetProperty(ref _parentFolder, value ?? string.Empty))
                {
                    OnPropertyChanged(nameof(TargetPath));
                    RunCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public string FolderName
        {
            get => _folderName;
            set
            {
                // The name is trimmed before comparison, so whitespace-only edits count as no
                // change.
                if (SetProperty(ref _folderName, value?.Trim() ?? string.Empty))
                {
                    OnPropertyChanged(nameof(TargetPath));
                    RunCommand.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Empty unless both parts are set, so CanRun can test readiness by length alone.
        /// </summary>
        public string TargetPath => _parentFolder.Length > 0 && _folderName.Length > 0
            ? Path.Combine(_parentFolder, _folderName)
            : string.Empty;

        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                // Busy disables Run and Browse and enables Cancel; all three are refreshed
                // together so the buttons never disagree.
                if (SetProperty(ref _isBusy, value))
                {
                    RunCommand.RaiseCanExecuteChanged();
                    BrowseCommand.RaiseCanExecuteChanged();
                    CancelCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public string? ProgressText
        {
            get => _progressText;
            private set => SetProperty(ref _progressText, value);
        }

        public string? Error
        {
            get => _error;
            private set
            {
                if (SetProperty(ref _error, value))
                {
                    OnPropertyChanged(nameof(HasError));
                }
            }
        }

        public bool HasError => _error is not null;

        public void ReloadRecent()
        {
            Recent.Clear();
            // The list is rebuilt in full, and each entry opens through OpenAsync, so opening a
            // recent repository also closes the panel and reloads this list.
            foreach (var repository in _recent.List())
            {
                Recent.Add(new RecentRepositoryItem(repository.Path, OpenAsync));
            }
            OnPropertyChanged(nameof(HasRecent));
        }

        private void Show(int mode)
        {
            if (mode == ModeClone)
            {
                // Sources is optional; the null check makes clone mode work without it.
                Sources?.Reload();
            }
            ModeIndex = mode;
            IsOpen = true;
        }

        /// <summary>
        /// Create mode needs only a target path, while clone mode also needs a URL.
        /// </summary>
        private bool CanRun() => !_isBusy && TargetPath.Length > 0 && (IsCreate || _url.Length > 0);

        private async Task BrowseAsync()
        {
            string? folder = await _picker.PickFolderAsync(
                Localizer.Current["Welcome.PickFolder"], CancellationToken.None);
            // A null result, as when the picker is dismissed, keeps the current parent folder.
            if (folder is not null)
            {
                ParentFolder = folder;
            }
        }

        private async Task RunAsync()
        {
            Error = null;
            IsBusy = true;
            // The using declaration disposes the source at the end of the method, after the
            // finally block has already cleared the field, so CancelCommand never sees a disposed
            // source.
            using var cancellation = new CancellationTokenSource();
            try
            {
                _cancellation = cancellation;
                string target = TargetPath;
                if (IsClone)
                {
                    // Each report shows whole seconds and whole MiB by integer division, so
                    // 5,500,000 bytes shows 5; invariant culture keeps the digits unlocalized.
                    var progress = new Progress<CloneProgress>(report =>
                        ProgressText = Localizer.Current.Format(
                            "Welcome.Cloning",
                            ((int)report.Elapsed.TotalSeconds).ToString(System.Globalization.CultureInfo.InvariantCulture),
                            (report.BytesOnDisk / (1024 * 1024)).ToString(System.Globalization.CultureInfo.InvariantCulture)));
                    // An initial 0 and 0 are shown before the first report arrives.
                    ProgressText = Localizer.Current.Format("Welcome.Cloning", "0", "0");
                    CloneResult cloned = await _cloner.CloneAsync(_url, target, progress, cancellation.Token);
                    // The status is logged before it is checked, so failed clones are logged too.
                    LogCloned(cloned.Status);
                    if (cloned.Status != CloneStatus.Cloned)
                    {
                        // On failure the error is shown and nothing opens; the finally block still
                        // resets the busy state.
                        Error = cloned.Message;
                        return;
                    }
                }
                else
                {
                    GitOperationResult created = await _creator.CreateAsync(target, cancellation.Token);
                    LogCreated(created.Status);
                    if (!created.Succeeded)
                    {
                        Error = created.Message;
                        return;
                    }
                }
                // Only a successful clone or create reaches this point.
                await OpenAsync(target);
            }
            catch (OperationCanceledException)
            {
                // Cancellation from either operation ends with the localized canceled message
                // rather than an error from the operation.
                Error = Localizer.Current["Welcome.Canceled"];
            }
            finally
            {
                _cancellation = null;
                ProgressText = null;
                IsBusy = false;
            }
        }

        private async Task OpenAsync(string path)
        {
            // The panel closes and the recent list reloads only after the callback completes.
            await _open(path);
            IsOpen = false;
            ReloadRecent();
        }

        private static string NameFromUrl(string url)
        {
            string trimmed = url.TrimEnd('/', '\\');
            // The last slash, backslash or colon marks where the name starts, which also covers
            // host:repo forms and Windows paths.
            int separator = Math.Max(Math.Max(trimmed.LastIndexOf('/'), trimmed.LastIndexOf('\\')), trimmed.LastIndexOf(':'));
            string name = separator >= 0 ? trimmed[(separator + 1)..] : trimmed;
            // Trailing separators are removed first and then a .git suffix in any case, so
            // C:\repos\App.GIT\ yields App; text with no separator is used whole, and an empty URL
            // gives an empty name.
            return name.EndsWith(".git", StringComparison.OrdinalIgnoreCase)
                ? name[..^".git".Length]
                : name;
        }

        [LoggerMessage(EventId = 8680, EventName = "Gui.WelcomeCloned", Level = LogLevel.Information,
            Message = "Clone from the welcome screen finished: {Status}")]
        private partial void LogCloned(CloneStatus status);

        [LoggerMessage(EventId = 8681, EventName = "Gui.WelcomeCreated", Level = LogLevel.Information,
            Message = "New repository from the welcome screen: {Status}")]
        private partial void LogCreated(GitOperationStatus status);
    }
}
