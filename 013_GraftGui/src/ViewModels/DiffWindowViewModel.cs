using System.Globalization;
using Graft.Application.Repositories;
using Graft.Core.Git;
using Graft.Core.Git.Status;
using Graft.Gui.Launch;
using Graft.Gui.Localization;
using Graft.Gui.Mvvm;
using Microsoft.Extensions.Logging;

namespace Graft.Gui.ViewModels;

/// <summary>
/// One standalone diff window: the repository is opened from the given path and the file is resolved
/// against that repository, then its diff is shown either as Unreal data cards or as text lines.
/// </summary>
public sealed partial class DiffWindowViewModel : ViewModelBase, IAsyncDisposable
{
    readonly DiffLaunchRequest _request;
    readonly IRepositoryOpener _opener;
    readonly Func<RepositoryLocation, RepositorySession> _createSession;
    readonly ILogger<DiffWindowViewModel> _logger;
    RepositorySession? _session;
    string _fileName;
    string _folder = string.Empty;

    public DiffWindowViewModel(
        DiffLaunchRequest request,
        IRepositoryOpener opener,
        Func<RepositoryLocation, RepositorySession> createSession,
        ILogger<DiffWindowViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(opener);
        ArgumentNullException.ThrowIfNull(createSession);
        ArgumentNullException.ThrowIfNull(logger);
        _request = request;
        _opener = opener;
        _createSession = createSession;
        _logger = logger;
        // Trailing separators are trimmed first so a path ending in a slash still yields its last
        // segment instead of an empty name, which would leave the title as just "Graft".
        _fileName = Path.GetFileName(request.File.TrimEnd('/', '\\'));
        Revisions = request.Head is null
            ? request.Base + " → " + Localizer.Current["DiffWindow.WorkingTree"]
            : request.Base + " → " + request.Head;
    }

    /// <summary>The window title: the file name, once known.</summary>
    public string Title => !string.IsNullOrEmpty(_fileName) ? _fileName + " — Graft" : "Graft";

    /// <summary>The file name (e.g. <c>MainAvatar.mesh</c>).</summary>
    public string FileName
    {
        get => _fileName;
        private set
        {
            if (SetProperty(ref _fileName, value)) OnPropertyChanged(nameof(Title));
        }
    }

    /// <summary>
    /// The folder of the file, or nothing for a file at the root.
    /// </summary>
    public string Folder
    {
        get => _folder;
        private set
        {
            if (SetProperty(ref _folder, value)) OnPropertyChanged(nameof(HasFolder));
        }
    }

    /// <summary>Whether the file is in a folder.</summary>
    public bool HasFolder => _folder.Length > 0;

    /// <summary>The revisions the diff is between, e.g. <c>HEAD → working tree</c>.</summary>
    public string Revisions { get; }

    /// <summary>The root of the resolved repository, for the operations this window offers.</summary>
    public string? RepositoryRoot { get; private set; }

    string? _errorMessage;

    /// <summary>Why the diff could not be shown, or <see langword="null"/> while it can.</summary>
    public string? ErrorMessage
    {
        get => _errorMessage;
        private set
        {
            if (SetProperty(ref _errorMessage, value))
            {
                OnPropertyChanged(nameof(HasError));
                NotifyShown();
            }
        }
    }

    /// <summary>Whether the diff could not be shown.</summary>
    public bool HasError => _errorMessage is not null;

    string? _diffMessage;

    /// <summary>The note over the diff: the engine's summary.</summary>
    public string? DiffMessage
    {
        get => _diffMessage;
        private set
        {
            if (SetProperty(ref _diffMessage, value)) OnPropertyChanged(nameof(HasDiffMessage));
        }
    }

    /// <summary>Whether there is a note over the diff.</summary>
    public bool HasDiffMessage => _diffMessage is not null;

    bool _isLoading = true;

    /// <summary>Whether the diff is being read.</summary>
    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            if (SetProperty(ref _isLoading, value)) NotifyShown();
        }
    }

    /// <summary>Whether a diff has been found, and only then are its parts shown.</summary>
    public bool HasDiff => !_isLoading && _errorMessage is null;

    bool _isAssetDiff;

    /// <summary>Whether a diff was found and it is Unreal data rather than text.</summary>
    public bool IsAssetDiff
    {
        get => _isAssetDiff;
        private set
        {
            if (SetProperty(ref _isAssetDiff, value)) NotifyShown();
        }
    }

    /// <summary>Whether the Unreal data diff is what the window shows.</summary>
    public bool ShowAssetDiff => HasDiff && _isAssetDiff;

    /// <summary>Whether the line diff is what the window shows.</summary>
    public bool ShowTextDiff => HasDiff && !_isAssetDiff;

    AssetDiffCards _cards = AssetDiffCards.Empty;

    /// <summary>The cards, when the diff is Unreal data.</summary>
    public AssetDiffCards Cards
    {
        get => _cards;
        private set
        {
            if (SetProperty(ref _cards, value))
            {
                OnPropertyChanged(nameof(HasLayoutCards));
                OnPropertyChanged(nameof(HasServiceCards));
                OnPropertyChanged(nameof(ServiceCount));
            }
        }
    }

    /// <summary>Whether the file layout changed, and the banner over the cards is to show.</summary>
    public bool HasLayoutCards => _cards.Layout.Count > 0;

    /// <summary>Whether the file's Service had changes, and the service section is to show.</summary>
    public bool HasServiceCards => _cards.Service.Count > 0;

    /// <summary>The number of changed objects of the file's Service.</summary>
    public int ServiceCount => _cards.ServiceCount;


    IReadOnlyList<DiffChipItem> _chips = [];

    /// <summary>The diff by the numbers, above its lines.</summary>
    public IReadOnlyList<DiffChipItem> Chips { get => _chips; private set => SetProperty(ref _chips, value); }
    /// <summary>Whether the diff has any chips to show.</summary>
    public bool HasChips => _chips.Count > 0;

    IReadOnlyList<DiffLineItem> _diffLines = [];

    /// <summary>The text diff's lines, for the builder to lay them out.</summary>
    public IReadOnlyList<DiffLineItem> DiffLines { get => _diffLines; private set => SetProperty(ref _diffLines, value); }

    /// <summary>
    /// Reads the diff the request asks for.
    /// </summary>
    public async Task LoadAsync(CancellationToken cancellationToken)
    {
        // Set again here because the constructor's true is lost once a load has finished; the
        // finally below always clears it, also after an early return through Fail.
        IsLoading = true;
        ErrorMessage = null;
        try
        {
            Graft.Application.Repositories.RepositoryOpenResult opened = await _opener.OpenAsync(_request.Repository, cancellationToken).ConfigureAwait(true);
            RepositoryLocation? location = opened.Location;
            if (location is null)
            {
                Fail(opened.Error ?? Localizer.Current.Format("DiffWindow.OpenFailed", _request.Repository));
                return;
            }

            string root = location.WorkTreeRoot;
            RepositoryRoot = root;

            string? relative = RepositoryFilePath.Resolve(root, _request.File);
            if (relative is null)
            {
                Fail(Localizer.Current.Format("DiffWindow.Outside", _request.File, root));
                return;
            }
            // Once the file is resolved against the repository, the name from the relative path
            // replaces the one taken from the raw request.
            FileName = Path.GetFileName(relative);
            // The resolved relative path is split on forward slashes only, so "Maps/Level1.umap"
            // gives folder "Maps" and a root-level "Level1.umap" gives an empty folder.
            int slash = relative.LastIndexOf('/');
            Folder = slash < 0 ? string.Empty : relative[..slash];

            // The session is kept so DisposeAsync can release it; it is created only after the
            // path resolves, so a failed open or an outside path leaves nothing to dispose.
            _session = _createSession(location);
            // With no head revision the file is compared against the working tree through a
            // synthetic status entry; otherwise both revisions are passed by name.
            FileDiffView view = _request.Head is null
                ? await _session.ReadFileDiffAsync(WorkingCopyEntry(relative), cancellationToken).ConfigureAwait(true)
                : await _session.ReadRevisionsFileDiffAsync(_request.Base, _request.Head, relative, cancellationToken).ConfigureAwait(true);

            Show(view, relative, root);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex) when (ex is GitCommandFailedException or IOException or UnauthorizedAccessException)
        {
            LogReadFailed(_request.File, ex);
            Fail(Localizer.Current["DiffWindow.ReadFailed"]);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>Reports a failure decided outside the loaded diff, such as an asset diff that did not load.</summary>
    public void ReportError(string message) => Fail(message);

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // The field is cleared before awaiting, so a second call finds nothing and the session is
        // disposed once.
        RepositorySession? session = _session;
        _session = null;
        if (session is not null) await session.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// The entry marks the file as modified in the working tree only, which is what asks the
    /// session for the working-copy diff.
    /// </summary>
    static StatusEntry WorkingCopyEntry(string path) => new()
    {
        Kind = StatusEntryKind.Ordinary,
        Path = path,
        Worktree = StatusChange.Modified,
    };

    void Show(FileDiffView view, string relative, string root)
    {
        switch (view.Kind)
        {
            // This case must stay above the plain Binary case: with no head and no file on disk, a
            // missing file is reported instead of a binary note.
            case FileDiffViewKind.Binary
                when _request.Head is null && !File.Exists(Path.Combine(root, relative)):
                Fail(Localizer.Current.Format("DiffWindow.NotFound", relative));
                return;
            case FileDiffViewKind.Binary:
                // Binary diffs are shown as errors, so HasDiff stays false and neither diff body
                // is drawn.
                Fail(view.Message ?? Localizer.Current["DiffWindow.NoChanges"]);
                return;
            // An asset view with no asset payload falls through to the text view.
            case FileDiffViewKind.Asset when view.Asset is { } data:
                ShowAsset(data, view.Message);
                break;
            default:
                ShowText(view, relative, root);
                break;
        }
        // Reached only when a view was shown; every failure path returns before it.
        LogShown(relative, view.Kind);
    }

    void ShowAsset(Graft.Application.Assets.AssetDiffResult result, string? summary)
    {
        // An asset result that is not ready, or ready without a diff, is a failure; the engine's
        // summary is preferred as the reason.
        if (result.Status != Graft.Application.Assets.AssetDiffStatus.Diffed || result.Diff is null)
        {
            Fail(summary ?? Localizer.Current["DiffWindow.NoStructured"]);
            return;
        }
        IsAssetDiff = true;
        AssetDiffCards cards = AssetDiffCards.Build(result.Diff, result.Terms);
        Cards = cards;
        Chips = cards.Chips;
        // HasChips is derived from the list but the Chips setter does not notify it, so it is
        // raised here.
        OnPropertyChanged(nameof(HasChips));
        DiffMessage = summary;
    }

    void ShowText(FileDiffView view, string relative, string root)
    {
        IsAssetDiff = false;
        // No lines and no file in the working tree: the file is gone, so there is nothing to show.
        if (view.Hunks.Count == 0 && _request.Head is null
            && !File.Exists(Path.Combine(root, relative))
            && view.Kind == FileDiffViewKind.Text)
        {
            Fail(Localizer.Current.Format("DiffWindow.NotFound", relative));
            return;
        }

        IReadOnlyList<DiffLineItem> lines = view.Hunks.Count == 0
            ? []
            : DiffLineItem.From(view.Hunks);
        DiffLines = lines;

        // The counts of added and removed lines, shown above them.
        int added = lines.Count(l => l.IsAdded);
        int removed = lines.Count(l => l.IsRemoved);
        var chips = new List<DiffChipItem>();
        // Invariant culture keeps the counts as plain digits whatever the UI locale; a zero count
        // adds no chip, so an empty diff has none.
        if (added > 0) chips.Add(new(string.Create(CultureInfo.InvariantCulture, $"+{added}"), IsAdded: true, IsRemoved: false, IsChanged: false, IsLink: false, IsMuted: false));
        if (removed > 0) chips.Add(new(string.Create(CultureInfo.InvariantCulture, $"−{removed}"), IsAdded: false, IsRemoved: true, IsChanged: false, IsLink: false, IsMuted: false));
        Chips = chips;
        // Raised by hand for the same reason as in ShowAsset.
        OnPropertyChanged(nameof(HasChips));
        DiffMessage = view.Message;
    }

    /// <summary>
    /// HasDiff and the two Show flags depend on loading, error and kind together, so any of those
    /// setters must raise all three.
    /// </summary>
    void NotifyShown()
    {
        OnPropertyChanged(nameof(HasDiff));
        OnPropertyChanged(nameof(ShowAssetDiff));
        OnPropertyChanged(nameof(ShowTextDiff));
    }

    void Fail(string message)
    {
        ErrorMessage = message;
        LogFailed(_request.File, message);
    }

    [LoggerMessage(EventId = 8400, EventName = "Gui.DiffWindowShown", Level = LogLevel.Debug, Message = "Diff window: {Path} shown as {Kind}")]
    partial void LogShown(string path, FileDiffViewKind kind);

    [LoggerMessage(EventId = 8401, EventName = "Gui.DiffWindowFailed", Level = LogLevel.Warning, Message = "Diff window: {Path} cannot be shown: {Reason}")]
    partial void LogFailed(string path, string reason);

    [LoggerMessage(EventId = 8402, EventName = "Gui.DiffWindowReadFailed", Level = LogLevel.Warning, Message = "Diff window: reading the diff of {Path} failed")]
    partial void LogReadFailed(string path, Exception exception);
}
