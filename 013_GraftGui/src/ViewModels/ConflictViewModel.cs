/*
 * Drives the conflict editor for one path at a time, in one of three modes: cards and auto-merged
 * changes from a structured merge, the working file's text lines, or a single message when there
 * is no usable model. LoadAsync picks the mode and runs a first merge with no choices. Each card
 * choice is recorded in _choices and triggers a delayed re-merge, whose result ApplyResult folds
 * back into cards, changes and counts. Saving the merge and taking a whole side both go through
 * one confirmation row. Both call the afterWholeFile callback once git reports success. Changing
 * session or path clears the recorded choices and cancels pending work.
 */
using System.Collections.Immutable;
using Graft.Application.Assets;
using Graft.Application.Repositories;
using Graft.Core.Git;
using Graft.Core.Merge;
using Graft.Gui.Localization;
using Graft.Gui.Mvvm;
using Microsoft.Extensions.Logging;

namespace Graft.Gui.ViewModels;

/// <summary>
/// Resolves one conflicted path: an asset swimlane when the format has a model, otherwise the text
/// conflict markers as they stand. A binary leaves the surface empty, since Git cannot show a
/// single conflicted region and Graft has no comparator for it.
/// </summary>
public sealed partial class ConflictViewModel : ViewModelBase
{
    /// <summary>
    /// Called only after a merge is saved or a whole side is taken without error, never after a
    /// refusal or a failure.
    /// </summary>
    private readonly Func<Task> _afterWholeFile;
    private readonly ILogger<ConflictViewModel> _logger;
    /// <summary>
    /// Keyed by card key with ordinal comparison. Choices survive re-merges and card rebuilds and
    /// are dropped only by Clear, so a card recreated for the same key gets its earlier side back.
    /// </summary>
    private readonly Dictionary<string, MergeSide> _choices = new(StringComparer.Ordinal);
    private IReadOnlyList<MergeChangeItem> _changes = [];
    private IReadOnlyList<ConflictCardItem> _cards = [];
    private IReadOnlyList<ConflictTextLine> _textLines = [];

    private RepositorySession? _session;
    private string? _path;
    private string? _formatId;
    /// <summary>Cancels the re-merge still waiting out its delay.</summary>
    private CancellationTokenSource? _remergeCancellation;
    /// <summary>Cancels the read still in flight when another path is opened.</summary>
    private CancellationTokenSource? _loadCancellation;
    /// <summary>
    /// The most recently scheduled re-merge, or a completed task before any has been scheduled;
    /// WhenIdleAsync hands this out.
    /// </summary>
    private Task _remerge = Task.CompletedTask;
    /// <summary>
    /// Held as a plain field with no change notification, so every writer also raises SaveMergeHint
    /// and the save command through RaiseSaveState, directly or via the FormatId setter.
    /// </summary>
    private bool _canWrite;
    private ConflictViewMode _mode;
    private string? _message;
    /// <summary>Null until an adapter recognises the format, hence the message.</summary>
    private string? _formatName;
    private string? _notice;
    private bool _canTakeOurs;
    private bool _canTakeTheirs;
    private int _autoMergedCount;
    private int _unresolvedCount;
    private int _autoResolvedCount;
    private bool _isCleanMerge;
    /// <summary>
    /// AskWholeFile and AskSave each clear the other, so at most one of _pending and _savePending
    /// is set at a time.
    /// </summary>
    private MergeSide? _pending;
    private bool _savePending;

    public ConflictViewModel(Func<Task> afterWholeFile, ILogger<ConflictViewModel> logger)
    {
        // Both are required up front because the commands and log calls use them without further
        // checks.
        ArgumentNullException.ThrowIfNull(afterWholeFile);
        ArgumentNullException.ThrowIfNull(logger);
        _afterWholeFile = afterWholeFile;
        _logger = logger;

        // The bulk commands are enabled only when cards exist; the Cards setter refreshes their
        // state whenever the card list is replaced.
        ChooseAllOursCommand = new RelayCommand(
            () => ChooseAll(MergeSide.Ours, _ => true),
            () => _cards.Count > 0);
        ChooseAllTheirsCommand = new RelayCommand(
            () => ChooseAll(MergeSide.Theirs, _ => true),
            () => _cards.Count > 0);
        // Picks Ours only for layout cards and leaves every formula card's choice as it was.
        ChooseLayoutOursCommand = new RelayCommand(
            () => ChooseAll(MergeSide.Ours, c => c.IsLayout),
            () => HasLayoutConflicts);

        // Enabled only when git's conflict entry for this path has that side; a side without a
        // stage cannot be taken.
        TakeOursFileCommand = new RelayCommand(
            () => AskWholeFile(MergeSide.Ours),
            () => _canTakeOurs);
        TakeTheirsFileCommand = new RelayCommand(
            () => AskWholeFile(MergeSide.Theirs),
            () => _canTakeTheirs);
        ConfirmCommand = new AsyncRelayCommand(ConfirmWholeFileAsync);
        // Closes either confirmation, whichever is open, without touching choices or the notice.
        CancelConfirmCommand = new RelayCommand(() =>
        {
            Pending = null;
            IsSaveConfirmOpen = false;
        });
        // Needs a structured merge whose adapter can write and every card settled. A text or
        // unmergeable view can never save from here.
        SaveMergeCommand = new RelayCommand(AskSave,
            () => IsStructured && _canWrite && AllResolved);
    }

    public RelayCommand ChooseAllOursCommand { get; }
    public RelayCommand ChooseAllTheirsCommand { get; }
    public RelayCommand ChooseLayoutOursCommand { get; }
    public RelayCommand TakeOursFileCommand { get; }
    public RelayCommand TakeTheirsFileCommand { get; }
    public AsyncRelayCommand ConfirmCommand { get; }
    public RelayCommand CancelConfirmCommand { get; }
    public RelayCommand SaveMergeCommand { get; }

    public string? Path => _path;

    /// <summary>
    /// The four Is* flags are computed from _mode, so the setter raises all of them whenever the
    /// mode actually changes.
    /// </summary>
    public ConflictViewMode Mode
    {
        get => _mode;
        private set
        {
            if (SetProperty(ref _mode, value))
            {
                OnPropertyChanged(nameof(IsStructured));
                OnPropertyChanged(nameof(IsMessageOnly));
                OnPropertyChanged(nameof(IsText));
                OnPropertyChanged(nameof(IsLoaded));
            }
        }
    }

    public bool IsStructured => _mode == ConflictViewMode.Structured;
    public bool IsMessageOnly => _mode == ConflictViewMode.Unmergeable;
    public bool IsText => _mode == ConflictViewMode.Text;
    public bool IsLoaded => _mode != ConflictViewMode.None;

    public string? Message
    {
        get => _message;
        private set
        {
            if (SetProperty(ref _message, value))
            {
                OnPropertyChanged(nameof(HasMessage));
            }
        }
    }

    public bool HasMessage => _message is not null;

    public string? FormatName
    {
        get => _formatName;
        private set => SetProperty(ref _formatName, value);
    }

    /// <summary>
    /// FormatName does not raise Subtitle itself, so Clear, ShowTextAsync and ApplyResult each
    /// raise it after writing the format name.
    /// </summary>
    public string Subtitle => _formatName is null
        ? Localizer.Current["Conflict.TextFile"]
        : Localizer.Current.Format("Conflict.Format", _formatName);

    public string? Notice
    {
        get => _notice;
        private set
        {
            if (SetProperty(ref _notice, value))
            {
                OnPropertyChanged(nameof(HasNotice));
            }
        }
    }

    public bool HasNotice => _notice is not null;

    public IReadOnlyList<MergeChangeItem> Changes
    {
        get => _changes;
        private set
        {
            if (SetProperty(ref _changes, value))
            {
                OnPropertyChanged(nameof(HasChanges));
            }
        }
    }

    public bool HasChanges => _changes.Count > 0;

    public IReadOnlyList<ConflictCardItem> Cards
    {
        get => _cards;
        private set
        {
            if (SetProperty(ref _cards, value))
            {
                OnPropertyChanged(nameof(HasCards));
                OnPropertyChanged(nameof(HasLayoutConflicts));
                OnPropertyChanged(nameof(ConflictCount));
                RaiseBulkCommands();
            }
        }
    }

    public bool HasCards => _cards.Count > 0;

    /// <summary>Whether any card is a layout conflict needing judgement rather than a formula.</summary>
    public bool HasLayoutConflicts => _cards.Any(c => c.IsLayout);

    public IReadOnlyList<ConflictTextLine> TextLines
    {
        get => _textLines;
        private set => SetProperty(ref _textLines, value);
    }

    /// <summary>Changes combined without a choice.</summary>
    public int AutoMergedCount
    {
        get => _autoMergedCount;
        private set => SetProperty(ref _autoMergedCount, value);
    }

    /// <summary>Conflicted groups shown as cards, each needing a choice.</summary>
    public int ConflictCount => _cards.Count;

    /// <summary>Cards still without a choice.</summary>
    public int UnresolvedCount
    {
        get => _unresolvedCount;
        private set
        {
            if (SetProperty(ref _unresolvedCount, value))
            {
                OnPropertyChanged(nameof(AllResolved));
            }
        }
    }

    /// <summary>
    /// Every card settled, or nothing to settle. Holding a clean merge back until a re-merge
    /// finds nothing answered nothing, so it saves.
    /// </summary>
    public bool AllResolved => _isCleanMerge || (_cards.Count > 0 && _unresolvedCount == 0);

    /// <summary>
    /// Conflicts the merge reduced before showing you them, so they are not cards or in
    /// <see cref="AutoMergedCount"/>. The count that separates Graft's reasoning from the total.
    /// </summary>
    public int AutoResolvedCount
    {
        get => _autoResolvedCount;
        private set => SetProperty(ref _autoResolvedCount, value);
    }

    /// <summary>The merge found both sides the same on its own, so the step is only saving.</summary>
    public bool IsCleanMerge
    {
        get => _isCleanMerge;
        private set
        {
            if (SetProperty(ref _isCleanMerge, value))
            {
                OnPropertyChanged(nameof(AllResolved));
            }
        }
    }

    /// <summary>
    /// Like ConflictText and UnresolvedText, this is not raised by its count's setter; ApplyResult
    /// raises all three once the counts are set.
    /// </summary>
    public string AutoMergedText =>
        Localizer.Current.Format("Conflict.AutoMergedCount", AutoMergedCount);

    public string ConflictText =>
        Localizer.Current.Format("Conflict.Count", ConflictCount);

    /// <summary>
    /// For example, three cards with UnresolvedCount 0 show the all-resolved text. No cards and no
    /// clean merge falls to the unresolved format with its count.
    /// </summary>
    public string UnresolvedText => AllResolved
        ? Localizer.Current["Conflict.AllResolved"]
        : Localizer.Current.Format("Conflict.UnresolvedCount", UnresolvedCount);

    public bool CanTakeOurs
    {
        get => _canTakeOurs;
        private set
        {
            if (SetProperty(ref _canTakeOurs, value))
            {
                TakeOursFileCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool CanTakeTheirs
    {
        get => _canTakeTheirs;
        private set
        {
            if (SetProperty(ref _canTakeTheirs, value))
            {
                TakeTheirsFileCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// The side taken as a whole and still waiting for confirmation, shown where the Changed panel
    /// is rather than in a window, since the action sits beside the cards it replaces.
    /// </summary>
    public MergeSide? Pending
    {
        get => _pending;
        private set
        {
            if (SetProperty(ref _pending, value))
            {
                OnPropertyChanged(nameof(IsConfirmOpen));
                OnPropertyChanged(nameof(ConfirmText));
                OnPropertyChanged(nameof(ConfirmButton));
            }
        }
    }

    /// <summary>
    /// The merge with every choice applied, asking before it is written. The only
    /// "commit" left in the conflict editor, hence <c>Save</c>.
    /// </summary>
    public bool IsSaveConfirmOpen
    {
        get => _savePending;
        private set
        {
            if (SetProperty(ref _savePending, value))
            {
                OnPropertyChanged(nameof(IsConfirmOpen));
                OnPropertyChanged(nameof(ConfirmText));
                OnPropertyChanged(nameof(ConfirmButton));
            }
        }
    }

    /// <summary>Whichever confirmation the Changed panel is holding.</summary>
    public bool IsConfirmOpen => _pending is not null || _savePending;

    /// <summary>
    /// Save takes precedence. Otherwise only Theirs picks the Theirs label, so a null pending side
    /// reads as Ours.
    /// </summary>
    public string ConfirmButton => _savePending ? Localizer.Current["Conflict.Save"]
        : _pending == MergeSide.Theirs ? Localizer.Current["Conflict.TakeTheirs"]
        : Localizer.Current["Conflict.TakeOurs"];

    /// <summary>
    /// The same precedence as ConfirmButton, with the path inserted into whichever confirmation
    /// sentence applies.
    /// </summary>
    public string ConfirmText => _savePending
        ? Localizer.Current.Format("Conflict.ConfirmSave", _path)
        : Localizer.Current.Format(_pending == MergeSide.Theirs
        ? "Conflict.ConfirmTheirs" : "Conflict.ConfirmOurs", _path);

    /// <summary>What saving will do, said where the button is so nobody reads it as two things.</summary>
    public string SaveMergeHint => !_canWrite
        ? Localizer.Current["Conflict.SaveNotSupported"]
        : AllResolved
            ? Localizer.Current["Conflict.SaveHint"]
            : Localizer.Current["Conflict.PickEach"];

    /// <summary>
    /// The setter refreshes the save state because FormatId is written at the same moments as
    /// _canWrite. This keeps the save button and hint in step with writability.
    /// </summary>
    public string? FormatId
    {
        get => _formatId;
        private set
        {
            if (SetProperty(ref _formatId, value))
            {
                RaiseSaveState();
            }
        }
    }

    /// <summary>
    /// The conflict whose merge is still running, for a caller that must not act until it has
    /// answered: a host waits on it before asking whether to close, since closing would otherwise
    /// take the repository out from under a read still in flight.
    /// </summary>
    public Task WhenIdleAsync()
    {
        // Reads the field at call time, so a re-merge scheduled afterwards is not covered.
        // RemergeAsync swallows cancellation and git failures, so awaiting this does not throw
        // those.
        return _remerge;
    }

    /// <summary>
    /// Resets the view to no path.
    /// </summary>
    public void Clear()
    {
        // Cancelling before _session and _path are cleared means a pending re-merge stops. One
        // that still finishes fails RemergeAsync's session and path check anyway.
        CancelRuns();
        _session = null;
        _path = null;
        _choices.Clear();
        Pending = null;
        IsSaveConfirmOpen = false;
        Notice = null;
        Mode = ConflictViewMode.None;
        Message = null;
        FormatName = null;
        _canWrite = false;
        FormatId = null;
        Cards = [];
        Changes = [];
        TextLines = [];
        OnPropertyChanged(nameof(Path));
        OnPropertyChanged(nameof(Subtitle));
    }

    /// <summary>
    /// Opens a path for the given session. A reload of the same path keeps earlier choices, while a
    /// new path or session starts from none.
    /// </summary>
    public async Task LoadAsync(RepositorySession session, string path, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentException.ThrowIfNullOrEmpty(path);

        // Re-opening the path already shown as structured keeps the cards and choices as they are
        // instead of discarding them with a fresh merge.
        if (ReferenceEquals(session, _session) && path == _path && IsStructured)
        {
            return;
        }

        // The same path in a text or unmergeable view skips this and is read again with its
        // choices kept.
        if (!ReferenceEquals(session, _session) || path != _path)
        {
            Clear();
        }

        // Cancels the previous load and any pending re-merge before a new read begins. Without
        // this, an older read could finish later and overwrite this one.
        CancelRuns();
        // Linked, so either the caller's token or a later CancelRuns stops this read.
        _loadCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var token = _loadCancellation.Token;
        _session = session;
        _path = path;
        OnPropertyChanged(nameof(Path));

        try
        {
            // Only this path's entry is used. A missing entry leaves both whole-file commands
            // disabled.
            var entry = (await session.ReadConflictsAsync(token))
                .FirstOrDefault(e => e.Path == path);
            CanTakeOurs = entry?.Ours is not null;
            CanTakeTheirs = entry?.Theirs is not null;

            // Paths with no structured model are shown as raw text and never merged.
            if (!session.IsStructured(path))
            {
                await ShowTextAsync(session, path, token);
                return;
            }

            // The first merge runs with no choices so every conflict appears as an open card.
            var result = await session.MergeConflictAsync(path, choices: null, token);
            // A cancellation that arrives after the merge returns, without throwing, still drops
            // its result here.
            if (token.IsCancellationRequested)
            {
                return;
            }

            ApplyResult(result, rebuild: true);
        }
        catch (OperationCanceledException)
        {
        }
        catch (GitCommandFailedException exception)
        {
            // A git failure is reported in the message-only view. A cancellation is silent and
            // leaves the view as the newer load sets it.
            LogLoadFailed(path, exception);
            Message = Localizer.Current["Conflict.ReadFailed"];
            Mode = ConflictViewMode.Unmergeable;
        }
    }

    /// <summary>
    /// Clears the format, cards and changes and shows the working file as text lines. A null
    /// content gives an empty list plus a no-text message.
    /// </summary>
    private async Task ShowTextAsync(RepositorySession session, string path, CancellationToken token)
    {
        // There is no format to name and no comparator to pick, so the format and the
        // write attribution are cleared rather than carried over from a previous path.
        var content = await session.ReadWorkingTextAsync(path, token);
        FormatName = null;
        _canWrite = false;
        FormatId = null;
        OnPropertyChanged(nameof(Subtitle));
        Cards = [];
        Changes = [];
        TextLines = content is null ? [] : ConflictTextLine.From(content);
        Message = content is null ? Localizer.Current["Conflict.NoText"] : null;
        Mode = ConflictViewMode.Text;
        LogShown(path, "text");
    }

    /// <summary>
    /// Folds a merge result into the view. With rebuild false, as after a re-merge, the existing
    /// cards are kept while their keys still match.
    /// </summary>
    private void ApplyResult(AssetMergeResult? result, bool rebuild)
    {
        var merge = result?.Merge;
        // A missing result, a missing merge or an unmergeable kind all end in the message-only
        // view with writing disabled.
        if (merge is null || merge.Kind == AssetMergeKind.Unmergeable)
        {
            FormatName = result?.FormatName;
            _canWrite = false;
            FormatId = null;
            OnPropertyChanged(nameof(Subtitle));
            Cards = [];
            Changes = [];
            // Takes the first message available: the merge's own reason, then the result's
            // message, then the generic no-structured text.
            Message = result?.Merge?.UnmergeableReason
                ?? result?.Message
                ?? Localizer.Current["Conflict.NoStructured"];
            Mode = ConflictViewMode.Unmergeable;
            LogShown(_path ?? string.Empty, "unmergeable");
            return;
        }

        FormatName = result!.FormatName;
        _canWrite = result.CanWrite;
        FormatId = result.FormatId;
        OnPropertyChanged(nameof(Subtitle));

        // Keys are taken in merge order, so the comparison below treats the same keys in a
        // different order as a change.
        var conflictKeys = merge.Conflicts.Select(c => c.Path.Value).ToList();
        // For example, cards [a, b] against conflicts [a, b] are stable. Conflicts [a] or [b, a]
        // force a rebuild.
        var cardsStable = _cards.Select(c => c.Key).SequenceEqual(conflictKeys, StringComparer.Ordinal);

        // Cards keep their identity across a re-merge as long as the merge produced the same
        // paths, so the card the editor has open is not destroyed under its own cursor.
        if (rebuild || !cardsStable)
        {
            Cards = merge.Conflicts
                .Select(conflict => new ConflictCardItem(conflict, OnChoiceChanged))
                .ToList();

            // Stored choices are reapplied with raise false so restoring them does not call
            // OnChoiceChanged and schedule yet another re-merge.
            foreach (var card in _cards)
            {
                if (_choices.TryGetValue(card.Key, out var side))
                {
                    card.Choose(side, raise: false);
                }
            }
        }

        // Changes are rebuilt on every result since they carry no selection. Their keys are
        // shortened for display.
        Changes = merge.Changes
            .Select(change => new MergeChangeItem(
                AssetDiffRowItem.ShortenKeys(change.Path.Value),
                MergeTerms.Source(change)))
            .ToList();

        // All counts come from the merge result rather than from the cards. UnresolvedCount
        // therefore reflects the merge's view, not a count of cards without a choice.
        AutoMergedCount = merge.Changes.Count;
        AutoResolvedCount = merge.AutoResolvedCount;
        UnresolvedCount = merge.UnresolvedCount;
        // A clean merge makes AllResolved true even with no cards, which is what lets a
        // conflict-free result be saved.
        IsCleanMerge = merge.Kind == AssetMergeKind.Clean;

        Message = IsCleanMerge
            ? Localizer.Current["Conflict.Clean"]
            : null;

        // Setting the mode last means the structured view switches on only once cards, changes and
        // counts are already in place.
        Mode = ConflictViewMode.Structured;
        RaiseSaveState();
        OnPropertyChanged(nameof(AutoMergedText));
        OnPropertyChanged(nameof(ConflictText));
        OnPropertyChanged(nameof(UnresolvedText));
        LogShown(_path ?? string.Empty, "structured");
    }

    /// <summary>
    /// Receives each card's own choice change. Only a non-null choice is recorded, but a re-merge
    /// is scheduled either way.
    /// </summary>
    private void OnChoiceChanged(ConflictCardItem card)
    {
        // Pattern match on a non-null choice; a cleared choice adds nothing to _choices.
        if (card.Choice is { } side)
        {
            _choices[card.Key] = side;
        }

        ScheduleRemerge();
    }

    /// <summary>
    /// Applies one side to every card the filter accepts, then schedules a single re-merge.
    /// </summary>
    private void ChooseAll(MergeSide side, Func<ConflictCardItem, bool> filter)
    {
        foreach (var card in _cards.Where(filter))
        {
            // raise false suppresses each card's callback, so many cards cost one re-merge rather
            // than one per card.
            card.Choose(side, raise: false);
            _choices[card.Key] = side;
        }

        ScheduleRemerge();
    }

    /// <summary>
    /// Does nothing without an open path.
    /// </summary>
    private void ScheduleRemerge()
    {
        var session = _session;
        var path = _path;
        if (session is null || path is null)
        {
            return;
        }

        // Cancelling the earlier token stops that run during its delay or its merge.
        _remergeCancellation?.Cancel();
        var cancel = new CancellationTokenSource();
        _remergeCancellation = cancel;
        // A copy, so later clicks cannot change the dictionary while the running merge reads it.
        var choices = new Dictionary<string, MergeSide>(_choices, StringComparer.Ordinal);
        // Stored so WhenIdleAsync can hand the newest run to a host waiting before close.
        _remerge = RemergeAsync(session, path, choices, cancel.Token);
    }

    /// <summary>
    /// Waits RemergeDelay, merges with the given choices and applies the result without rebuilding
    /// stable cards.
    /// </summary>
    private async Task RemergeAsync(
        RepositorySession session, string path,
        Dictionary<string, MergeSide> choices, CancellationToken token)
    {
        try
        {
            // Held back, so a second click inside the delay cancels this and the merge runs once.
            await Task.Delay(RemergeDelay, token);
            // For example, clicks 100 ms apart cancel the first run inside its delay. Only the
            // second merges, 150 ms after that click.
            var result = await session.MergeConflictAsync(path, choices, token);
            // The view may have moved to another path or session while the merge ran; its result
            // is then dropped.
            if (!token.IsCancellationRequested &&
                ReferenceEquals(session, _session) &&
                path == _path)
            {
                ApplyResult(result, rebuild: false);
                LogRemerged(path, choices.Count);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (GitCommandFailedException exception)
        {
            // A failed re-merge is only logged, so the view keeps showing the previous result.
            LogLoadFailed(path, exception);
        }
    }

    /// <summary>
    /// Opens the whole-file confirmation for one side and closes the save confirmation. The notice
    /// is cleared so an earlier failure does not sit beside the new question.
    /// </summary>
    private void AskWholeFile(MergeSide side)
    {
        Notice = null;
        IsSaveConfirmOpen = false;
        Pending = side;
    }

    /// <summary>
    /// The save counterpart of AskWholeFile: it closes any pending side and opens the save
    /// confirmation.
    /// </summary>
    private void AskSave()
    {
        Notice = null;
        Pending = null;
        IsSaveConfirmOpen = true;
    }

    /// <summary>
    /// Needed wherever _canWrite, FormatId or the resolution state change, because the save command
    /// and hint are not raised by those fields.
    /// </summary>
    private void RaiseSaveState()
    {
        SaveMergeCommand.RaiseCanExecuteChanged();
        OnPropertyChanged(nameof(SaveMergeHint));
    }

    /// <summary>
    /// Writes the merge with the current choices. A refusal or git failure ends in a notice;
    /// success calls the host callback.
    /// </summary>
    private async Task SaveMergeAsync(RepositorySession session, string path)
    {
        // Closing the row before awaiting means a repeated confirm finds nothing pending and
        // returns.
        IsSaveConfirmOpen = false;
        string? refusal;
        try
        {
            // A copy of _choices is passed, so picks made while the save runs do not reach it.
            var result = await session.SaveConflictMergeAsync(
                path,
                new Dictionary<string, MergeSide>(_choices, StringComparer.Ordinal));
            // A result that was not written without naming a problem still gets the generic
            // not-written text.
            refusal = result.IsWritten
                ? null
                : result.Problem ?? Localizer.Current["Conflict.NotWritten"];
        }
        catch (GitCommandFailedException exception)
        {
            LogLoadFailed(path, exception);
            Notice = Localizer.Current["Conflict.SaveFailed"];
            return;
        }

        if (refusal is not null)
        {
            LogMergeSaveRefused(path);
            Notice = refusal;
            return;
        }

        LogMergeSaved(path);
        Notice = null;
        // Runs only after a confirmed write.
        await _afterWholeFile();
    }

    /// <summary>What the confirmation row asks for: the merge saved, or the whole file taken.</summary>
    private async Task ConfirmWholeFileAsync()
    {
        // Session and path are read once so both branches act on the same path even if it changes
        // during the await.
        var session = _session;
        var path = _path;
        // An open save confirmation takes precedence over a pending side.
        if (session is not null && path is not null && _savePending)
        {
            await SaveMergeAsync(session, path);
            return;
        }

        if (session is null || path is null || _pending is not { } side)
        {
            return;
        }

        // Cleared before the git call, so the row closes and a second confirm during the await
        // returns at the check above.
        Pending = null;

        GitWriteResult result;
        try
        {
            // A thrown git failure and a nonzero exit are told apart. The first gets the
            // action-failed notice; the second is logged with its exit code and gets the
            // take-failed notice.
            result = await session.TakeConflictSideAsync(path, side);
        }
        catch (GitCommandFailedException exception)
        {
            LogLoadFailed(path, exception);
            Notice = Localizer.Current["Conflict.ActionFailed"];
            return;
        }

        if (!result.Succeeded)
        {
            LogWholeFileFailed(path, side, result.ExitCode);
            Notice = Localizer.Current["Conflict.TakeFailed"];
            return;
        }

        LogWholeFileTaken(path, side);
        Notice = null;
        await _afterWholeFile();
    }

    /// <summary>
    /// Cancels without disposing or clearing the sources; later runs replace them.
    /// </summary>
    private void CancelRuns()
    {
        _remergeCancellation?.Cancel();
        _loadCancellation?.Cancel();
    }

    /// <summary>
    /// Called from the Cards setter, since all three commands' availability depends on the card
    /// list.
    /// </summary>
    private void RaiseBulkCommands()
    {
        ChooseAllOursCommand.RaiseCanExecuteChanged();
        ChooseAllTheirsCommand.RaiseCanExecuteChanged();
        ChooseLayoutOursCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// The wait that gathers quick successive choices into one re-merge.
    /// </summary>
    public static TimeSpan RemergeDelay { get; } = TimeSpan.FromMilliseconds(150);

    /// <summary>
    /// These partial methods are implemented by the logging source generator from their attributes.
    /// Event ids 8450 to 8456 are shared across the class.
    /// </summary>
    [LoggerMessage(EventId = 8455, EventName = "Gui.ConflictMergeSaved", Level = LogLevel.Information,
        Message = "Merge of {Path} saved")]
    private partial void LogMergeSaved(string path);

    [LoggerMessage(EventId = 8456, EventName = "Gui.ConflictMergeSaveRefused", Level = LogLevel.Warning,
        Message = "Merge of {Path} was not saved")]
    private partial void LogMergeSaveRefused(string path);

    [LoggerMessage(EventId = 8450, EventName = "Gui.ConflictShown", Level = LogLevel.Debug,
        Message = "Conflict of {Path} shown as {Mode}")]
    private partial void LogShown(string path, string mode);

    [LoggerMessage(EventId = 8451, EventName = "Gui.ConflictRemerged", Level = LogLevel.Debug,
        Message = "Conflict of {Path} merged again with {Choices} choices")]
    private partial void LogRemerged(string path, int choices);

    /// <summary>
    /// Reused for failures of the first read, of a re-merge, of a save and of a whole-file take.
    /// </summary>
    [LoggerMessage(EventId = 8452, EventName = "Gui.ConflictReadFailed", Level = LogLevel.Warning,
        Message = "Conflict of {Path} could not be read")]
    private partial void LogLoadFailed(string path, Exception exception);

    [LoggerMessage(EventId = 8453, EventName = "Gui.ConflictWholeFileTaken", Level = LogLevel.Information,
        Message = "Conflict of {Path} settled with the {Side} version as a whole")]
    private partial void LogWholeFileTaken(string path, MergeSide side);

    [LoggerMessage(EventId = 8454, EventName = "Gui.ConflictWholeFileFailed", Level = LogLevel.Warning,
        Message = "Taking the {Side} version of {Path} failed (git exit code {ExitCode})")]
    private partial void LogWholeFileFailed(string path, MergeSide side, int exitCode);
}
