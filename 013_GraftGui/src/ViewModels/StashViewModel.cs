/*
 * Lists the stash entries of the attached repository session, loads the selected entry's files and
 * one file's diff, and runs apply, pop, drop and push. Attach stores the session and calls
 * RefreshAsync, which rebuilds Entries and sets SelectedStash. That setter starts LoadFilesAsync,
 * which sets SelectedFile, whose setter starts LoadDiffAsync, so a single refresh cascades down to
 * the first file's diff. Each write goes through RunAsync, which holds the busy flag, puts the
 * result sentence in Notice, then rereads the list and raises Changed. Loads that overlap are
 * sorted out by _generation and a check of the selected file's identity after each await.
 */
using System.Collections.ObjectModel;
using Graft.Core.Git;
using Graft.Gui.Localization;
using Graft.Gui.Mvvm;
using Graft.Application.Repositories;
using Microsoft.Extensions.Logging;

namespace Graft.Gui.ViewModels;

/// <summary>
/// The stash panel: the repository's stash entries, the files a selected entry holds, the entry as a
/// diff, and the apply, pop and drop verbs, the drop behind a confirmation.
/// <see cref="Attach"/> rereads the entries.
/// </summary>
public sealed partial class StashViewModel : ViewModelBase
{
    private readonly ILogger<StashViewModel> _logger;
    /// <summary>
    /// Kept in the same order as Files, because LoadDiffAsync looks up the GitStashFile at the
    /// index of the selected CommitFileItem in Files.
    /// </summary>
    private IReadOnlyList<GitStashFile> _files = Array.Empty<GitStashFile>();
    private Graft.Application.Repositories.RepositorySession? _session;
    private StashItem? _selected;
    private CommitFileItem? _selectedFile;
    private AssetDiffCards _cards = AssetDiffCards.Empty;
    private IReadOnlyList<DiffLineItem> _diffLines = Array.Empty<DiffLineItem>();
    private string? _diffMessage;
    private bool _isAssetDiff;
    private bool _isBusy;
    private string? _notice;
    private bool _isDropConfirmOpen;
    private bool _isComposerOpen;
    private string _newMessage = string.Empty;
    private bool _includeUntracked = true;
    /// <summary>
    /// Bumped only by LoadFilesAsync, so it marks which entry's load is current; LoadDiffAsync
    /// reads it without bumping it.
    /// </summary>
    private int _generation;

    #pragma warning disable GFTL008
    public StashViewModel(ILogger<StashViewModel> logger)
    #pragma warning restore GFTL008
    {
        _logger = logger;
        RefreshCommand = new AsyncRelayCommand(RefreshAsync, () => _session is not null);
        ApplyCommand = new AsyncRelayCommand(() => ReplayAsync(pop: false), CanAct);
        PopCommand = new AsyncRelayCommand(() => ReplayAsync(pop: true), CanAct);
        RequestDropCommand = new RelayCommand(() => IsDropConfirmOpen = true, CanAct);
        // Has no CanExecute; DropAsync checks the session and selection itself when it runs.
        ConfirmDropCommand = new AsyncRelayCommand(DropAsync);
        CancelDropCommand = new RelayCommand(() => IsDropConfirmOpen = false);
        OpenComposerCommand = new RelayCommand(() => IsComposerOpen = true, () => _session is not null);
        CancelComposerCommand = new RelayCommand(() => IsComposerOpen = false);
        // Needs no selection, unlike apply, pop and drop, but is disabled while another write is
        // running.
        CreateCommand = new AsyncRelayCommand(CreateAsync, () => _session is not null && !_isBusy);
    }

    /// <summary>The entries, in git's order, newest first.</summary>
    public ObservableCollection<StashItem> Entries { get; } = new();

    /// <summary>The selected entry's files.</summary>
    public ObservableCollection<CommitFileItem> Files { get; } = new();

    public AsyncRelayCommand RefreshCommand { get; }

    public AsyncRelayCommand ApplyCommand { get; }

    public AsyncRelayCommand PopCommand { get; }

    public RelayCommand RequestDropCommand { get; }

    public AsyncRelayCommand ConfirmDropCommand { get; }

    public RelayCommand CancelDropCommand { get; }

    public RelayCommand OpenComposerCommand { get; }

    public RelayCommand CancelComposerCommand { get; }

    public AsyncRelayCommand CreateCommand { get; }

    /// <summary>The entry the rail selects. Changing it rereads the displayed entry.</summary>
    public StashItem? SelectedStash
    {
        get => _selected;
        set
        {
            // Compares by reference, so setting the same item again does nothing; RefreshAsync
            // builds new StashItem objects, so even a kept entry reloads its files.
            if (ReferenceEquals(_selected, value)) return;
            // Clears the old item's flag before setting the new one, so at most one item in
            // Entries is flagged as selected through this setter.
            if (_selected is not null) _selected.IsSelected = false;
            _selected = value;
            if (_selected is not null) _selected.IsSelected = true;
            OnPropertyChanged(nameof(SelectedStash));
            OnPropertyChanged(nameof(HasSelection));
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(Subtitle));
            RaiseActions();
            // Starts the load without awaiting it; the generation guard inside LoadFilesAsync
            // drops the result of any earlier load that finishes late.
            _ = LoadFilesAsync();
        }
    }

    /// <summary>Whether there is an entry to show or act on.</summary>
    public bool HasSelection => _selected is not null;

    /// <summary>Whether the open repository holds no stash at all. Its own state, the empty card.</summary>
    public bool IsEmpty => _session is not null && Entries.Count == 0;

    /// <summary>The selected entry's title; empty without one.</summary>
    public string Title => _selected?.Title ?? string.Empty;

    /// <summary>"stash@{n} · date · N files" for the selected entry; empty without one.</summary>
    public string Subtitle
        => _selected is null
            ? string.Empty
            : $"{_selected.Subtitle} · {_selected.DateText} · {Localizer.Current.Plural("Count.Files", _files.Count)}";

    /// <summary>The file whose diff the panel shows. Changing it reads only that file.</summary>
    public CommitFileItem? SelectedFile
    {
        get => _selectedFile;
        set
        {
            // SetProperty returns true only when the value changes, so picking the file that is
            // already selected does not read its diff again.
            if (SetProperty(ref _selectedFile, value)) _ = LoadDiffAsync();
        }
    }

    /// <summary>The selected file as the commit panel's cards, empty for anything else.</summary>
    public AssetDiffCards Cards
    {
        get => _cards;
        private set => SetProperty(ref _cards, value);
    }

    /// <summary>The selected file as textual lines.</summary>
    public IReadOnlyList<DiffLineItem> DiffLines
    {
        get => _diffLines;
        private set => SetProperty(ref _diffLines, value);
    }

    /// <summary>Why nothing is shown.</summary>
    public string? DiffMessage
    {
        get => _diffMessage;
        private set
        {
            if (SetProperty(ref _diffMessage, value)) OnPropertyChanged(nameof(HasDiffMessage));
        }
    }

    public bool HasDiffMessage => _diffMessage is not null;

    public bool IsAssetDiff
    {
        get => _isAssetDiff;
        private set
        {
            if (SetProperty(ref _isAssetDiff, value)) OnPropertyChanged(nameof(IsTextDiff));
        }
    }

    public bool IsTextDiff => !_isAssetDiff;

    /// <summary>Status and conflict lines from the panel's own commands, not diagnostics.</summary>
    public string? Notice
    {
        get => _notice;
        private set
        {
            if (SetProperty(ref _notice, value)) OnPropertyChanged(nameof(HasNotice));
        }
    }

    public bool HasNotice => _notice is not null;

    /// <summary>Whether the in-panel drop confirmation is up. Dialog state, not persisted.</summary>
    public bool IsDropConfirmOpen
    {
        get => _isDropConfirmOpen;
        private set
        {
            if (SetProperty(ref _isDropConfirmOpen, value)) OnPropertyChanged(nameof(DropPrompt));
        }
    }

    /// <summary>The confirmation's sentence; empty without a selection.</summary>
    public string DropPrompt
        => _selected is null ? string.Empty : Localizer.Current.Format("Stash.DropPrompt", _selected.Title);

    /// <summary>Whether the editable composer is open. Dialog state, not persisted.</summary>
    public bool IsComposerOpen
    {
        get => _isComposerOpen;
        private set => SetProperty(ref _isComposerOpen, value);
    }

    /// <summary>The composer's message.</summary>
    public string NewMessage
    {
        get => _newMessage;
        // Turns null into an empty string, so the Trim in CreateAsync always has a string to work
        // on.
        set => SetProperty(ref _newMessage, value ?? string.Empty);
    }

    /// <summary>Whether untracked files go in; the tracked working tree always does.</summary>
    public bool IncludeUntracked
    {
        get => _includeUntracked;
        set => SetProperty(ref _includeUntracked, value);
    }

    /// <summary>Raised after a write that changes repository state, so the window can reread its panels.</summary>
    public event EventHandler? Changed;

    /// <summary>
    /// Clears the notice and both dialogs left from the previous repository; passing null empties
    /// the list through RefreshAsync.
    /// </summary>
    public void Attach(Graft.Application.Repositories.RepositorySession? session)
    {
        _session = session;
        Notice = null;
        IsComposerOpen = false;
        IsDropConfirmOpen = false;
        RefreshCommand.RaiseCanExecuteChanged();
        OpenComposerCommand.RaiseCanExecuteChanged();
        CreateCommand.RaiseCanExecuteChanged();
        _ = RefreshAsync();
    }

    /// <summary>
    /// Rereads the entry list, keeping the selected entry when it survived.
    /// </summary>
    public async Task RefreshAsync()
    {
        var session = _session;
        // Captures the hash before the await so the same stash is found again even if its index
        // moves; if stash@{0} was dropped, the old stash@{1} becomes stash@{0} but keeps its hash
        // and stays selected.
        var keep = _selected?.Entry.Hash;
        if (session is null)
        {
            Entries.Clear();
            SelectedStash = null;
            OnPropertyChanged(nameof(IsEmpty));
            return;
        }
        try
        {
            var entries = await session.ListStashesAsync();
            // The session was replaced during the await, so this reply belongs to another
            // repository and is thrown away.
            if (!ReferenceEquals(session, _session)) return;
            // One timestamp is shared by every item built in this pass.
            var now = DateTimeOffset.Now;
            Entries.Clear();
            foreach (var entry in entries) Entries.Add(new StashItem(entry, now));
            // Falls back to the first entry, the newest, when the kept one is gone, and to null
            // when the list is empty; either way the setter starts a file load.
            SelectedStash = Entries.FirstOrDefault(e => e.Entry.Hash == keep) ?? Entries.FirstOrDefault();
            LogListed(entries.Count);
        }
        catch (GitCommandFailedException exception)
        {
            LogListFailed(exception);
            Notice = Localizer.Current["Stash.ListFailed"];
        }
        // Raised on both the success path and the failure path, because Entries may have changed
        // on either.
        OnPropertyChanged(nameof(IsEmpty));
    }

    private bool CanAct() => _selected is not null && _session is not null && !_isBusy;

    private void RaiseActions()
    {
        ApplyCommand.RaiseCanExecuteChanged();
        PopCommand.RaiseCanExecuteChanged();
        RequestDropCommand.RaiseCanExecuteChanged();
        CreateCommand.RaiseCanExecuteChanged();
    }

    /// <summary>The selected entry's files, then its first file's diff. The generation guard drops a stale reply.</summary>
    private async Task LoadFilesAsync()
    {
        // Claiming a new number here makes any earlier LoadFilesAsync or LoadDiffAsync still
        // waiting see a mismatch and drop its reply.
        var generation = ++_generation;
        var session = _session;
        var entry = _selected?.Entry;
        Files.Clear();
        _files = Array.Empty<GitStashFile>();
        // If a file was selected, this starts a LoadDiffAsync that clears the diff and returns at
        // once, because the index is -1.
        SelectedFile = null;
        ClearDiff();
        if (session is null || entry is null) return;
        try
        {
            var files = await session.ReadStashFilesAsync(entry);
            // Another entry was selected while the files were being read, so this list is stale.
            if (generation != _generation) return;
            _files = files;
            foreach (var file in files) Files.Add(new CommitFileItem(file.File));
            OnPropertyChanged(nameof(Subtitle));
            // Selecting the first file starts its diff load through the SelectedFile setter; with
            // no files it stays null.
            SelectedFile = Files.FirstOrDefault();
        }
        catch (GitCommandFailedException exception)
        {
            LogListFailed(exception);
            // The failure is shown in the diff area, not in Notice, because it concerns the
            // displayed entry and not a command.
            DiffMessage = Localizer.Current["Stash.FilesFailed"];
        }
    }

    private async Task LoadDiffAsync()
    {
        var generation = _generation;
        var session = _session;
        var entry = _selected?.Entry;
        // The position in Files is also the position in _files, since LoadFilesAsync fills both in
        // the same loop.
        var index = _selectedFile is null ? -1 : Files.IndexOf(_selectedFile);
        ClearDiff();
        // The bounds check also covers a Files list that is out of step with _files while a new
        // entry is loading.
        if (session is null || entry is null || index < 0 || index >= _files.Count) return;
        var diff = await session.ReadStashFileDiffAsync(entry, _files[index]);
        // Drops the reply if the entry changed (generation) or the user picked another file in the
        // meantime; ElementAtOrDefault yields null when Files has since shrunk.
        if (generation != _generation || !ReferenceEquals(_selectedFile, Files.ElementAtOrDefault(index))) return;
        DiffMessage = diff.Message;
        DiffLines = diff.Hunks.Count == 0 ? Array.Empty<DiffLineItem>() : DiffLineItem.From(diff.Hunks);
        IsAssetDiff = diff.Kind == FileDiffViewKind.Asset;
        var asset = diff.Asset?.Diff;
        // asset is non-null only when diff.Asset is, which is what the null-forgiving operator
        // relies on.
        Cards = asset is null ? AssetDiffCards.Empty : AssetDiffCards.Build(asset, diff.Asset!.Terms);
        // An asset diff that produced chips shows the cards alone, so any explanatory message from
        // the diff is hidden.
        if (IsAssetDiff && Cards.Chips.Count > 0) DiffMessage = null;
    }

    private void ClearDiff()
    {
        DiffMessage = null;
        DiffLines = Array.Empty<DiffLineItem>();
        Cards = AssetDiffCards.Empty;
        IsAssetDiff = false;
    }

    /// <summary>
    /// Apply and pop share this path; the result status picks the sentence: done names the entry,
    /// conflicts report their count, and anything else shows git's message or a generic failure.
    /// </summary>
    private async Task ReplayAsync(bool pop)
    {
        var session = _session;
        var item = _selected;
        if (session is null || item is null) return;
        await RunAsync(async () =>
        {
            var result = pop
                ? await session.PopStashAsync(item.Entry)
                : await session.ApplyStashAsync(item.Entry);
            LogReplayed(pop ? "pop" : "apply", result.Status);
            return result.Status switch
            {
                GitApplyStatus.Done => Localizer.Current.Format(pop ? "Stash.Popped" : "Stash.Applied", item.Title),
                GitApplyStatus.Conflicts =>
                    Localizer.Current.Format("Stash.Conflicts", result.Conflicts.Count),
                _ => result.Message ?? Localizer.Current["Stash.Failed"],
            };
        });
    }

    private async Task DropAsync()
    {
        // The confirmation closes first, even when there turns out to be nothing to drop.
        IsDropConfirmOpen = false;
        var session = _session;
        var item = _selected;
        if (session is null || item is null) return;
        await RunAsync(async () =>
        {
            var result = await session.DropStashAsync(item.Entry, force: true);
            LogDropped(result.Status);
            return result.Succeeded
                ? Localizer.Current.Format("Stash.Dropped", item.Title)
                : result.Message ?? Localizer.Current["Stash.Failed"];
        });
    }

    private async Task CreateAsync()
    {
        var session = _session;
        if (session is null) return;
        // The message is trimmed once here, before the write starts, so edits made while it runs
        // are not picked up.
        var message = _newMessage.Trim();
        await RunAsync(async () =>
        {
            // Passes null rather than a path list, unlike StashFileAsync, and takes the untracked
            // choice from the composer toggle.
            var result = await session.PushStashAsync(message, null, _includeUntracked);
            LogCreated(result.Status);
            // On failure the composer stays open with its message, so the user can retry; a
            // NoChanges status gets its own sentence.
            if (!result.Succeeded) return result.Status == GitOperationStatus.NoChanges
                ? Localizer.Current["Stash.NothingToStash"]
                : result.Message ?? Localizer.Current["Stash.Failed"];
            // The composer closes and its message resets only after a successful push.
            IsComposerOpen = false;
            NewMessage = string.Empty;
            return Localizer.Current["Stash.Created"];
        });
    }

    /// <summary>
    /// Stashes one file of the working tree, untracked or not.
    /// </summary>
    public Task StashFileAsync(string path)
    {
        var session = _session;
        if (session is null) return Task.CompletedTask;
        return RunAsync(async () =>
        {
            // Always includes untracked files and labels the entry with the path, so the one file
            // is stashed whether it is tracked or not.
            var result = await session.PushStashAsync("graft: " + path, new[] { path }, true);
            LogCreated(result.Status);
            return result.Succeeded
                ? Localizer.Current.Format("Stash.FileStashed", path)
                : result.Status == GitOperationStatus.NoChanges
                    ? Localizer.Current["Stash.NothingToStash"]
                    : result.Message ?? Localizer.Current["Stash.Failed"];
        });
    }

    /// <summary>
    /// Sets the busy flag and refreshes the command states, so apply, pop, drop and create stay
    /// disabled while one write runs.
    /// </summary>
    private async Task RunAsync(Func<Task<string?>> action)
    {
        _isBusy = true;
        RaiseActions();
        try
        {
            // The action's returned sentence becomes the Notice; a null return clears it.
            Notice = await action();
        }
        finally
        {
            // Runs even if the action throws, so the commands are never left disabled; the
            // exception still propagates, which skips the refresh and Changed below.
            _isBusy = false;
            RaiseActions();
        }
        // Rereads the list after every write that returns normally, which also reloads the
        // selected entry's files, then tells the window so it can reread its other panels.
        await RefreshAsync();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// These partial methods are filled in by the LoggerMessage source generator; their event ids
    /// run from 8600 to 8604.
    /// </summary>
    [LoggerMessage(EventId = 8600, EventName = "Gui.StashListed", Level = LogLevel.Debug, Message = "Stash list read: {Count} entries")]
    private partial void LogListed(int count);

    [LoggerMessage(EventId = 8601, EventName = "Gui.StashListFailed", Level = LogLevel.Warning, Message = "Stash list or files could not be read")]
    private partial void LogListFailed(Exception exception);

    [LoggerMessage(EventId = 8602, EventName = "Gui.StashReplayed", Level = LogLevel.Information, Message = "Stash {Operation} finished: {Status}")]
    private partial void LogReplayed(string operation, GitApplyStatus status);

    [LoggerMessage(EventId = 8603, EventName = "Gui.StashDropped", Level = LogLevel.Information, Message = "Stash drop finished: {Status}")]
    private partial void LogDropped(GitOperationStatus status);

    [LoggerMessage(EventId = 8604, EventName = "Gui.StashCreated", Level = LogLevel.Information, Message = "Stash push finished: {Status}")]
    private partial void LogCreated(GitOperationStatus status);
}
