using System.Collections.ObjectModel;
using Graft.Application.Repositories;
using Graft.Core.Git;
using Graft.Gui.Mvvm;

namespace Graft.Gui.ViewModels;

/// <summary>
/// One commit of a file's history, as the inspector draws it.
/// </summary>
public sealed class FileHistoryItem
{
    public FileHistoryItem(GitCommitInfo commit, DateTimeOffset now)
    {
        Subject = commit.Subject;
        Author = commit.AuthorName;
        DateText = RelativeDate.ForList(commit.AuthorDate, now);
        // Ids shorter than 8 characters are kept whole rather than throwing on the slice.
        ShortHash = commit.Hash[..Math.Min(8, commit.Hash.Length)];
        Hash = commit.Hash;
    }

    /// <summary>The commit's subject.</summary>
    public string Subject { get; }

    /// <summary>Who made it.</summary>
    public string Author { get; }

    /// <summary>When, in the list's words.</summary>
    public string DateText { get; }

    /// <summary>The abbreviated commit id, as Git shows one.</summary>
    public string ShortHash { get; }

    /// <summary>The full commit id.</summary>
    public string Hash { get; }
}

/// <summary>
/// The file inspector: a history of one file and who last changed each
/// line of it, over the repository the view already has open.
/// </summary>
public sealed class FileInspectorViewModel : ViewModelBase
{
    /// <summary>The most a file's history asks for per page.</summary>
    const int PageSize = 100;

    RepositorySession? _session;
    CancellationTokenSource? _cancellation;
    string? _message;

    /// <summary>Creates the inspector, closed.</summary>
    public FileInspectorViewModel()
    {
        // Closing only hides the card; a load in flight keeps running, and only a later load
        // cancels it.
        CloseCommand = new RelayCommand(() => IsOpen = false);
    }

    /// <summary>The commits that changed the file, newest first.</summary>
    public ObservableCollection<FileHistoryItem> Commits { get; } = new();

    /// <summary>Who last changed each line.</summary>
    public ObservableCollection<BlameLineItem> Lines { get; } = new();

    /// <summary>Closes the inspector.</summary>
    public RelayCommand CloseCommand { get; }

    bool _isOpen;
    bool _isLoading;
    int _modeIndex;
    string _path = string.Empty;

    /// <summary>Whether the card is open.</summary>
    public bool IsOpen { get => _isOpen; private set => SetProperty(ref _isOpen, value); }

    /// <summary>Whether the history or the blame is being read.</summary>
    public bool IsLoading { get => _isLoading; private set => SetProperty(ref _isLoading, value); }

    /// <summary>Which mode is shown; 0 is the history, 1 is the blame.</summary>
    public int ModeIndex
    {
        get => _modeIndex;
        set
        {
            // Negative values are ignored; a new mode starts a load that clears and refills the
            // lists.
            if (value >= 0 && SetProperty(ref _modeIndex, value))
            {
                OnPropertyChanged(nameof(IsHistory));
                OnPropertyChanged(nameof(IsBlame));
                _ = LoadAsync();
            }
        }
    }

    /// <summary>Whether the history is shown.</summary>
    public bool IsHistory => _modeIndex == 0;

    /// <summary>Whether the blame is shown.</summary>
    public bool IsBlame => _modeIndex == 1;

    /// <summary>The file being inspected.</summary>
    public string FileName => _path[(_path.LastIndexOf('/') + 1)..];

    /// <summary>The folder the file is in, or empty at the root.</summary>
    public string Folder
    {
        get
        {
            int slash = _path.LastIndexOf('/');
            // A slash at index 0 also gives an empty folder, so "/a.txt" is treated as being at
            // the root.
            return slash <= 0 ? string.Empty : _path[..slash];
        }
    }

    /// <summary>Why the history or the blame could not be shown.</summary>
    public string? Message { get => _message; private set { if (SetProperty(ref _message, value)) OnPropertyChanged(nameof(HasMessage)); } }

    /// <summary>Whether there is a message.</summary>
    public bool HasMessage => _message is not null;

    /// <summary>Remembers the repository the card reads its history and blame in, and closes the card.</summary>
    public void Attach(RepositorySession session)
    {
        _session = session;
        IsOpen = false;
    }

    /// <summary>Opens the card for a file, asking for its history or for who changed its lines.</summary>
    public void Open(string path, bool blame)
    {
        // Backslashes are turned into slashes so FileName and Folder can split on '/' alone.
        _path = path.Replace('\\', '/');
        OnPropertyChanged(nameof(FileName));
        OnPropertyChanged(nameof(Folder));
        IsOpen = true;
        // When the mode is unchanged the ModeIndex setter would not load, so the load is started
        // directly; otherwise the setter starts it.
        if (_modeIndex == (blame ? 1 : 0))
        {
            _ = LoadAsync();
        }
        else
        {
            ModeIndex = blame ? 1 : 0;
        }
    }

    async Task LoadAsync()
    {
        RepositorySession? session = _session;
        if (session is null || !_isOpen || _path.Length == 0)
        {
            return;
        }

        // The new source is installed before the old one is cancelled, so the superseded load
        // already sees it is no longer current when its finally runs.
        CancellationTokenSource? previous = _cancellation;
        var request = new CancellationTokenSource();
        _cancellation = request;
        if (previous is not null)
        {
            await previous.CancelAsync();
        }

        Commits.Clear();
        Lines.Clear();
        Message = null;
        IsLoading = true;
        try
        {
            if (_modeIndex == 0)
            {
                GitHistoryPage page = await session.ReadFileHistoryPageAsync(_path, 0, PageSize, request.Token);
                // A superseded request returns without touching the lists, which the newer load
                // has already cleared and now owns.
                if (request.IsCancellationRequested)
                {
                    return;
                }

                // One "now" for the whole page, so the relative dates are consistent with each
                // other.
                DateTimeOffset now = DateTimeOffset.Now;
                foreach (GitCommitInfo commit in page.Commits)
                {
                    Commits.Add(new FileHistoryItem(commit, now));
                }

                Message = Commits.Count == 0 ? Localization.Localizer.Current["Inspector.NoHistory"] : null;
            }
            else
            {
                GitBlameResult blame = await session.BlameAsync(_path, revision: null, request.Token);
                if (request.IsCancellationRequested)
                {
                    return;
                }

                if (!blame.Succeeded)
                {
                    Message = Localization.Localizer.Current["Inspector.BlameFailed"];
                    return;
                }

                // The shade flips at each run of lines from a different commit than the line
                // above, so neighbouring runs alternate; a commit that comes back later can get
                // either shade.
                string? previousHash = null;
                var shade = false;
                foreach (GitBlameLine line in blame.Lines)
                {
                    bool marked = line.Hash != previousHash;
                    if (marked)
                    {
                        shade = !shade;
                        previousHash = line.Hash;
                    }

                    Lines.Add(new BlameLineItem(line, marked, shade));
                }

                // A successful blame still leaves a note when the result was cut short.
                Message = blame.Truncated ? Localization.Localizer.Current["Inspector.Truncated"] : null;
            }
        }
        catch (OperationCanceledException)
        {
            // Superseded by another request.
        }
        catch (GitCommandFailedException)
        {
            Message = Localization.Localizer.Current[_modeIndex == 0 ? "Inspector.HistoryFailed" : "Inspector.BlameFailed"];
        }
        finally
        {
            // Only the current request clears the loading flag, so an older one finishing late
            // cannot hide the newer load's indicator.
            if (request == _cancellation)
            {
                IsLoading = false;
            }
        }
    }
}
