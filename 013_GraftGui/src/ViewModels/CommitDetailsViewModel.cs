using System.Collections.ObjectModel;
using Graft.Application.Avatars;
using Graft.Application.Repositories;
using Graft.Core.Diff;
using Graft.Core.Formats;
using Graft.Core.Git;
using Graft.Gui.Mvvm;
using Microsoft.Extensions.Logging;

namespace Graft.Gui.ViewModels;

/// <summary>The details of the selected commit: who, when and what it changed.</summary>
public sealed partial class CommitDetailsViewModel : ViewModelBase
{
    /// <summary>How much of a file the viewer loads at once.</summary>
    private const long MaxShownBytes = 4L * 1024 * 1024;

    private CommitItem? _commit;
    private CommitFileItem? _selectedFile;
    private string? _filesMessage;
    private string? _diffMessage;
    private AssetDiff? _assetDiff;
    private bool _isAssetDiff;
    /// <summary>The terms of the diff being shown, the generic pair when it is code.</summary>
    private DiffTerms _terms = DiffTerms.Generic;
    private bool _showService;
    private bool _isLoadingDiff;
    private int _serviceCount;
    private bool _isDiffOpen;
    private IReadOnlyList<DiffLineItem> _diffLines = [];
    private AssetDiffCards _cards = AssetDiffCards.Empty;
    private IReadOnlyList<AssetDiffRowItem> _assetRows = [];
    /// <summary>The Files page: the change list, or the tree of all project files.</summary>
    private int _modeIndex;
    /// <summary>The tree of the files at the shown commit, fetched once per commit.</summary>
    private IReadOnlyList<string> _treeFiles = [];
    /// <summary>The commit <see cref="_treeFiles"/> were fetched for, the hash is the key.</summary>
    private string? _treeCommit;
    private string _treeFilter = string.Empty;
    private ProjectTreeRow? _selectedTreeFile;
    /// <summary>The folders the tree shows open, so a reload keeps what the user opened.</summary>
    private readonly HashSet<string> _expanded = new(StringComparer.Ordinal);
    private CancellationTokenSource? _treeCancellation;
    private readonly ILogger<CommitDetailsViewModel> _logger;
    private readonly AvatarService? _avatars;
    private RepositorySession? _session;
    private CancellationTokenSource? _filesCancellation;
    private CancellationTokenSource? _diffCancellation;

    public CommitDetailsViewModel(
        ILogger<CommitDetailsViewModel> logger,
        AvatarService? avatars = null)
    {
        _logger = logger;
        _avatars = avatars;
        OpenDiffCommand = new RelayCommand(OpenDiff, () => _selectedFile is not null);
        CloseDiffCommand = new RelayCommand(CloseDiff);
        InspectHistoryCommand = new RelayCommand(() => InspectShown(blame: false));
        InspectBlameCommand = new RelayCommand(() => InspectShown(blame: true));
    }

    /// <summary>Opens the diff of the selected file.</summary>
    public RelayCommand OpenDiffCommand { get; }

    public RelayCommand CloseDiffCommand { get; }

    /// <summary>Opens the file inspector's history of the shown file (the selected change or tree file).</summary>
    public RelayCommand InspectHistoryCommand { get; }

    /// <summary>Opens the file inspector's blame of the shown file.</summary>
    public RelayCommand InspectBlameCommand { get; }

    /// <summary>Opens the file inspector on a path, its blame when the flag is set; the window sets it.</summary>
    public Action<string, bool>? Inspect { get; set; }

    private void InspectShown(bool blame)
    {
        // A renamed change is inspected under its new path.
        var path = _modeIndex == 1
            ? _selectedTreeFile is { IsFile: true } row ? row.Path : null
            : _selectedFile?.File.Path;
        if (path is not null)
        {
            Inspect?.Invoke(path, blame);
        }
    }

    /// <summary>The two Files-page modes, the page slides between them.</summary>
    public int ModeIndex
    {
        get => _modeIndex;
        set
        {
            if (value >= 0 && SetProperty(ref _modeIndex, value))
            {
                OnPropertyChanged(nameof(IsChangesMode));
                OnPropertyChanged(nameof(IsTreeMode));
                IsDiffOpen = false;
                if (value == 1)
                {
                    LoadTreeAsync();
                }
            }
        }
    }

    public bool IsChangesMode => _modeIndex == 0;

    public bool IsTreeMode => _modeIndex == 1;

    /// <summary>The "Search files" box of the tree mode.</summary>
    public string TreeFilter
    {
        get => _treeFilter;
        set
        {
            if (SetProperty(ref _treeFilter, value ?? string.Empty))
            {
                RebuildTree();
            }
        }
    }

    /// <summary>The selected tree row; selecting a file shows its content.</summary>
    public ProjectTreeRow? SelectedTreeFile
    {
        get => _selectedTreeFile;
        set
        {
            if (SetProperty(ref _selectedTreeFile, value) && value is { IsFile: true })
            {
                LoadFileContentAsync(value.Path);
            }
        }
    }

    /// <summary>The tree rows of the filtered, expanded tree.</summary>
    public ObservableCollection<ProjectTreeRow> TreeRows { get; } = [];

    /// <summary>The name of the file shown next to its icon — the selected change or tree file.</summary>
    public string ShownFileName => _modeIndex == 1
        ? _selectedTreeFile?.Name ?? string.Empty
        : _selectedFile?.FileName ?? string.Empty;

    /// <summary>The folder of the shown file, empty at the project root.</summary>
    public string ShownFolder => _modeIndex == 1
        ? _selectedTreeFile?.Path is { } path && path.LastIndexOf('/') is > 0 and var slash ? path[..slash] : string.Empty
        : _selectedFile?.Folder ?? string.Empty;

    public bool IsDiffOpen
    {
        get => _isDiffOpen;
        private set => SetProperty(ref _isDiffOpen, value);
    }

    /// <summary>The commit shown here, null until one is selected.</summary>
    public CommitItem? Commit
    {
        get => _commit;
        private set
        {
            if (SetProperty(ref _commit, value))
            {
                OnPropertyChanged(nameof(HasCommit));
            }
        }
    }

    public bool HasCommit => _commit is not null;

    /// <summary>The files the selected commit changed.</summary>
    public ObservableCollection<CommitFileItem> Files { get; } = [];

    /// <summary>How many assets, files and code files the commit touched, empty until it is shown.</summary>
    public IReadOnlyList<CommitChipItem> Chips { get; private set; } = [];

    public CommitFileItem? SelectedFile
    {
        get => _selectedFile;
        set
        {
            if (SetProperty(ref _selectedFile, value))
            {
                OnPropertyChanged(nameof(ShownFileName));
                OnPropertyChanged(nameof(ShownFolder));
                OpenDiffCommand.RaiseCanExecuteChanged();
                LoadDiffAsync();
            }
        }
    }

    public string? FilesMessage
    {
        get => _filesMessage;
        private set
        {
            if (SetProperty(ref _filesMessage, value))
            {
                OnPropertyChanged(nameof(HasFilesMessage));
            }
        }
    }

    public bool HasFilesMessage => _filesMessage is not null;

    /// <summary>Why the diff cannot be shown — binary file, too large and the like.</summary>
    public string? DiffMessage
    {
        get => _diffMessage;
        private set
        {
            if (SetProperty(ref _diffMessage, value))
            {
                OnPropertyChanged(nameof(HasDiffMessage));
            }
        }
    }

    public bool HasDiffMessage => _diffMessage is not null;

    public IReadOnlyList<DiffLineItem> DiffLines
    {
        get => _diffLines;
        private set => SetProperty(ref _diffLines, value);
    }

    /// <summary>Whether the shown diff is an asset diff, the screen shows its panes.</summary>
    public bool IsAssetDiff
    {
        get => _isAssetDiff;
        private set => SetProperty(ref _isAssetDiff, value);
    }

    /// <summary>The three asset-diff cards, empty for a code diff.</summary>
    public AssetDiffCards Cards
    {
        get => _cards;
        private set
        {
            if (SetProperty(ref _cards, value))
            {
                OnPropertyChanged(nameof(HasServiceCards));
            }
        }
    }

    public bool HasServiceCards => _cards.Service.Count > 0;

    /// <summary>The rows of the analyzed asset diff, empty for a code or binary diff.</summary>
    public IReadOnlyList<AssetDiffRowItem> AssetRows
    {
        get => _assetRows;
        private set => SetProperty(ref _assetRows, value);
    }

    public bool IsLoadingDiff
    {
        get => _isLoadingDiff;
        private set => SetProperty(ref _isLoadingDiff, value);
    }

    /// <summary>How many service changes the shown diff has, behind the toggle.</summary>
    public int ServiceCount
    {
        get => _serviceCount;
        private set
        {
            if (SetProperty(ref _serviceCount, value))
            {
                OnPropertyChanged(nameof(HasService));
            }
        }
    }

    public bool HasService => _serviceCount > 0;

    /// <summary>Whether the asset diff also shows the service changes.</summary>
    public bool ShowService
    {
        get => _showService;
        set
        {
            if (SetProperty(ref _showService, value))
            {
                ApplyAssetDiff(_assetDiff);
            }
        }
    }

    /// <summary>Binds the screen to a repository and shows whatever it shows already.</summary>
    public void Attach(RepositorySession session)
    {
        _session = session;
        _ = ShowAsync(null);
    }

    /// <summary>Shows the details of <paramref name="commit"/> — its files — and clears them for null.</summary>
    public async Task ShowAsync(CommitItem? commit)
    {
        var previous = _filesCancellation;
        // The new source is stored before the old one is cancelled, so a load still running for
        // the previous commit sees its own token cancelled and stops writing into the pane.
        var current = new CancellationTokenSource();
        _filesCancellation = current;
        if (previous is not null)
        {
            await previous.CancelAsync();
        }

        Commit = commit;
        IsDiffOpen = false;
        // The tree cache is keyed by commit hash, so clearing it here makes tree mode fetch the
        // new commit's files.
        _treeCommit = null;
        _treeFiles = [];
        TreeRows.Clear();
        SelectedTreeFile = null;
        // Tree mode is already showing, so the tree for the new commit is fetched now rather than
        // on the next mode switch.
        if (_modeIndex == 1)
        {
            _ = LoadTreeAsync();
        }
        Files.Clear();
        FilesMessage = null;
        // Setting the selection to null also resets the diff area, through LoadDiffAsync, before
        // the new files arrive.
        SelectedFile = null;
        // Empty first, so a commit with nothing reads as nothing rather than the last commit's chips.
        SetChips(0, 0);

        var session = _session;
        if (commit is null || session is null)
        {
            return;
        }

        // The avatar is fetched on its own and not awaited, so a slow lookup never holds up the
        // file list; it shares the files token and stops when another commit is shown.
        _ = LoadAvatarAsync(commit, session, current.Token);

        try
        {
            var files = await session.ReadCommitFilesAsync(commit.Commit, current.Token);
            // The read can finish just as another commit is selected; without this check its files
            // would be added to the new commit's list.
            if (current.IsCancellationRequested)
            {
                return;
            }

            foreach (var file in files)
            {
                var item = new CommitFileItem(file, session.IsStructured(file.Path));
                // Only the first file of a folder row: the file list sorts by path, the rest repeat the caption.
                item.StartsFolder = Files.Count == 0 || Files[^1].Folder != item.Folder;
                Files.Add(item);
            }

            FilesMessage = files.Count == 0 ? Graft.Gui.Localization.Localizer.Current["History.NoFiles"] : null;
            SetChips(
                Files.Count,
                Files.Count(file => file.IsAsset));
            // Which commit the change list has, with the files it has.
            LogFilesShown(commit.ShortHash, files.Count);
            if (Files.Count > 0)
            {
                // Selecting the first file starts its diff load, which does nothing while the diff
                // is closed.
                SelectedFile = Files[0];
            }
        }
        catch (OperationCanceledException)
        {
            // Another commit was selected meanwhile.
        }
        catch (Exception exception) when (exception is GitCommandFailedException or InvalidDataException)
        {
            // git failing must not take the detail pane down with it.
            LogFilesFailed(commit.ShortHash, exception);
            FilesMessage = Graft.Gui.Localization.Localizer.Current["History.FilesFailed"];
        }
    }

    /// <summary>Fills the avatar in on its own; a failed lookup keeps the placeholder.</summary>
    private async Task LoadAvatarAsync(CommitItem commit, RepositorySession session, CancellationToken cancellationToken)
    {
        if (_avatars is null)
        {
            return;
        }

        try
        {
            var avatar = await _avatars.FindAsync(session, commit.Commit, cancellationToken);
            // The commit and session are compared by reference, so an avatar that arrives late is
            // not set on a commit that is no longer shown.
            if (avatar is not null && !cancellationToken.IsCancellationRequested && ReferenceEquals(commit, _commit) && ReferenceEquals(session, _session))
            {
                commit.AvatarPath = avatar;
            }
        }
        catch (Exception exception)
        {
            // No avatar, the placeholder stays — a badge must not break the pane.
            if (!cancellationToken.IsCancellationRequested)
            {
                LogAvatarFailed(commit.ShortHash, exception);
            }
        }
    }

    /// <summary>Lists the files of the shown commit for the tree, once per commit.</summary>
    private async Task LoadTreeAsync()
    {
        var commit = _commit;
        var session = _session;
        // The same hash means the list is already fetched, so switching modes back and forth runs
        // git only once per commit.
        if (commit is null || session is null || _treeCommit == commit.Commit.Hash)
        {
            return;
        }

        var previous = _treeCancellation;
        var current = new CancellationTokenSource();
        _treeCancellation = current;
        if (previous is not null)
        {
            await previous.CancelAsync();
        }

        try
        {
            var files = await session.ListFilesAtAsync(commit.Commit.Hash, current.Token);
            if (current.IsCancellationRequested)
            {
                return;
            }

            _treeFiles = files;
            // The hash is recorded only after a successful fetch, so a cancelled or failed fetch
            // is tried again on the next switch to tree mode.
            _treeCommit = commit.Commit.Hash;
            RebuildTree();
        }
        catch (OperationCanceledException)
        {
            // Another commit was opened meanwhile.
        }
        catch (GitCommandFailedException exception)
        {
            // The tree cannot be listed — the pane itself stays.
            LogFilesFailed(commit.ShortHash, exception);
            FilesMessage = Graft.Gui.Localization.Localizer.Current["History.FilesFailed"];
        }
    }

    /// <summary>Builds the visible rows off the fetched files, the filter and the open folders.</summary>
    private void RebuildTree()
    {
        TreeRows.Clear();
        // The toggle callback is passed to each row, so a row click changes _expanded and rebuilds
        // every row; filtering starts from the full cached list, never from the previous rows.
        foreach (var row in FileTreeBuilder.Build(_treeFiles, _expanded, _treeFilter, ToggleFolder, (path, name, depth) =>
                     new ProjectTreeRow(path, name, depth, false, false, ToggleFolder)))
        {
            TreeRows.Add(row);
        }
    }

    /// <summary>Opens a folder or closes it, the tree keeps the state across reloads.</summary>
    private void ToggleFolder(ProjectTreeRow folder)
    {
        // Remove returns false when the folder was closed, so one call either closes or opens it.
        if (!_expanded.Remove(folder.Path))
        {
            _expanded.Add(folder.Path);
        }

        RebuildTree();
    }

    /// <summary>Fills the diff area with the contents of <paramref name="path"/> at the shown commit.</summary>
    private async Task LoadFileContentAsync(string path)
    {
        // File contents and commit diffs share one token source, so a tree selection cancels a
        // commit diff still loading, and the other way round.
        var previous = _diffCancellation;
        var current = new CancellationTokenSource();
        _diffCancellation = current;
        if (previous is not null)
        {
            await previous.CancelAsync();
        }

        var commit = _commit;
        var session = _session;
        if (commit is null || session is null)
        {
            return;
        }

        // Any asset state left from a commit diff is cleared, so its panes and service toggle do
        // not stay up over plain contents.
        IsAssetDiff = false;
        ApplyAssetDiff(null);
        Cards = AssetDiffCards.Empty;
        IsDiffOpen = true;
        OnPropertyChanged(nameof(ShownFileName));
        OnPropertyChanged(nameof(ShownFolder));

        try
        {
            // MaxShownBytes is 4 MiB, 4,194,304 bytes; a larger file comes back not found with
            // status TooLarge.
            var read = await session.ReadFileAtAsync(commit.Commit.Hash, path, MaxShownBytes, current.Token);
            if (current.IsCancellationRequested)
            {
                return;
            }

            var localizer = Graft.Gui.Localization.Localizer.Current;
            if (!read.IsFound)
            {
                // A file too large to show and a missing file read differently.
                Show(read.Status == CatFileStatus.TooLarge
                    ? localizer["History.FileTooLarge"]
                    : localizer["History.FileMissing"], []);
                return;
            }

            if (LfsPointer.TryParse(read.Content.Span) is not null)
            {
                // The real contents live behind LFS; the pointer alone says nothing.
                Show(localizer["History.FileLfs"], []);
                return;
            }

            // The text viewer has no idea how to draw a binary, and decoding one yields a wall of
            // U+FFFD — so say so instead of showing it.
            if (read.Content.Span[..Math.Min(read.Content.Length, 8000)].Contains((byte)0))
            {
                Show(localizer["History.FileBinary"], []);
                return;
            }

            // Decoded as UTF-8.
            Show(null, DiffLineItem.Plain(System.Text.Encoding.UTF8.GetString(read.Content.Span)));
        }
        catch (OperationCanceledException)
        {
            // Another file was selected meanwhile.
        }
    }

    /// <summary>Shows a message or the given lines, never both.</summary>
    private void Show(string? message, IReadOnlyList<DiffLineItem> lines)
    {
        DiffMessage = message;
        DiffLines = lines;
    }

    private void OpenDiff()
    {
        if (_selectedFile is null)
        {
            return;
        }

        IsDiffOpen = true;
        LoadDiffAsync();
    }

    private void CloseDiff()
    {
        IsDiffOpen = false;
        // Closing runs the load as well: with the diff closed it only clears the lines, cards and
        // rows.
        LoadDiffAsync();
    }

    /// <summary>Builds the chips out of what a commit touched; assets stand apart from the rest.</summary>
    private void SetChips(int files, int assets)
    {
        var localizer = Graft.Gui.Localization.Localizer.Current;
        // Assets are counted within files, so code files are the rest; example: 5 files, 2 of them
        // assets, gives 3 code files.
        var codeFiles = files - assets;
        var chips = new List<CommitChipItem>();
        if (files > 0)
        {
            chips.Add(new CommitChipItem(localizer.Plural("Count.Files", files), false));
        }

        if (assets > 0)
        {
            chips.Add(new CommitChipItem(localizer.Plural("Count.Assets", assets), true));
        }

        if (codeFiles > 0)
        {
            chips.Add(new CommitChipItem(localizer.Plural("Count.CodeFiles", codeFiles), false));
        }

        Chips = chips;
        // Chips has a plain setter that raises no notification, so the change is announced here.
        OnPropertyChanged(nameof(Chips));
    }

    /// <summary>Loads the diff of the selected file when its diff is shown, and clears it otherwise.</summary>
    private async Task LoadDiffAsync()
    {
        var previous = _diffCancellation;
        var current = new CancellationTokenSource();
        _diffCancellation = current;
        if (previous is not null)
        {
            await previous.CancelAsync();
        }

        var file = _selectedFile;
        var commit = _commit;
        var session = _session;
        DiffMessage = null;
        DiffLines = [];
        IsAssetDiff = false;
        // The shimmer is reset here; the delayed task may set it again only while this load's
        // token source is still the current one.
        IsLoadingDiff = false;
        // Cards of a previous file must not stay up while the next one loads.
        ApplyAssetDiff(null);
        Cards = AssetDiffCards.Empty;
        // The clearing above runs even when the diff is closed, so closing the diff always empties
        // the area.
        if (!_isDiffOpen || file is null || commit is null || session is null)
        {
            return;
        }

        var reading = session.ReadCommitFileDiffAsync(commit.Commit, file.File, current.Token);
        // Not awaited: it runs beside the read and turns the shimmer on only if the read passes
        // the delay.
        ShowLoadingIfSlowAsync(reading, current);

        try
        {
            var diff = await reading;
            if (current.IsCancellationRequested)
            {
                return;
            }

            IsLoadingDiff = false;
            DiffMessage = diff.Message;
            DiffLines = diff.Hunks.Count == 0 ? [] : DiffLineItem.From(diff.Hunks);
            IsAssetDiff = diff.Kind == FileDiffViewKind.Asset;
            // The terms are set before ApplyAssetDiff because the rows are built with them.
            _terms = diff.Asset?.Terms ?? DiffTerms.Generic;
            ApplyAssetDiff(diff.Asset?.Diff);
            Cards = diff.Asset?.Diff is { } assetDiff ? AssetDiffCards.Build(assetDiff, diff.Asset.Terms) : AssetDiffCards.Empty;
            LogDiffShown(file.File.Path, commit.ShortHash, diff.Kind);
        }
        catch (OperationCanceledException)
        {
            // Another file, branch or commit was selected meanwhile.
        }
    }

    /// <summary>Shows the diff shimmer only once git is a touch late, so a fast repository never flickers.</summary>
    private async Task ShowLoadingIfSlowAsync(Task reading, CancellationTokenSource owner)
    {
        if (await Task.WhenAny(reading, Task.Delay(ChangesViewModel.LoadingIndicatorDelay)) == reading)
        {
            return;
        }

        // A later load has replaced the token source, so an older read being slow must not put the
        // shimmer over the newer file.
        if (ReferenceEquals(owner, _diffCancellation))
        {
            IsLoadingDiff = true;
        }
    }

    /// <summary>Puts <paramref name="diff"/> behind the toggle and turns it into the rows the list shows.</summary>
    private void ApplyAssetDiff(Core.Diff.AssetDiff? diff)
    {
        _assetDiff = diff;
        // Exports without analyzed changes count as service changes along with the tagged ones,
        // and every recreated export adds one more.
        ServiceCount = diff is null ? 0 : diff.Exports.Count(export => !export.HasAnalyzedChanges || export.Has(ChangeCategory.EditorState)) + diff.RecreatedExports.Count;
        // Rows are built from the stored diff and the toggle, so ShowService can rebuild them
        // without fetching again.
        AssetRows = diff is null ? [] : AssetDiffRowItem.Build(diff, _showService, _terms);
    }

    [LoggerMessage(EventId = 8350, EventName = "Gui.CommitFilesShown", Level = LogLevel.Debug, Message = "Commit {Commit}: {Count} changed files shown")]
    private partial void LogFilesShown(string commit, int count);

    [LoggerMessage(EventId = 8351, EventName = "Gui.CommitFilesFailed", Level = LogLevel.Warning, Message = "Files of commit {Commit} could not be read")]
    private partial void LogFilesFailed(string commit, Exception exception);

    [LoggerMessage(EventId = 8352, EventName = "Gui.CommitDiffOpened", Level = LogLevel.Debug, Message = "Diff of {Path} in commit {Commit} shown as {Kind}")]
    private partial void LogDiffShown(string path, string commit, FileDiffViewKind kind);

    [LoggerMessage(EventId = 8353, EventName = "Gui.CommitAvatarFailed", Level = LogLevel.Warning, Message = "Avatar of commit {Commit} could not be found")]
    private partial void LogAvatarFailed(string commit, Exception exception);
}
