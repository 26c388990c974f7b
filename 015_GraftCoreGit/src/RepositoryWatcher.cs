using Microsoft.Extensions.Logging;

namespace Graft.Core.Git;

/// <summary>
/// Watches the on-disk git metadata of a repository and raises
/// <see cref="Changed"/> when HEAD, a ref, the index, the in-progress
/// operation markers, or working tree files change. Every consumer of repository
/// state subscribes to this one signal instead of running its own watcher.
/// </summary>
/// <remarks>
/// <para>
/// Raw file-system notifications are noisy and unreliable in bad ways: one logical
/// operation produces a burst of events, directories can overflow and drop events,
/// and attribute-only writes are reported as content changes. The events are
/// classified by <see cref="RepositoryChangeKinds"/>, collapsed by a short debounce
/// window into a single signal that unions their kinds, and backed by a coarse
/// periodic fingerprint poll that re-checks HEAD, ref timestamps, index size and the
/// in-progress markers so a refresh is still triggered when an event is missed
/// (network share, sleep, watcher overflow).
/// </para>
/// <para>
/// The debounce and the poll run on timer-pool threads. The watchers raise their
/// events on thread-pool threads, so timer callbacks and watcher events may
/// interleave; everything they touch is either immutable once read, locked through
/// <c>_ignoreGate</c>, or an <see cref="Interlocked"/> counter.
/// </para>
/// </remarks>
public sealed partial class RepositoryWatcher : IDisposable
{
    public static readonly TimeSpan DefaultDebounce = TimeSpan.FromMilliseconds(300);
    public static readonly TimeSpan DefaultPollInterval = TimeSpan.FromSeconds(10);

    /// <summary>Every this many polls, the poll also reports a work-tree change and re-reads the ignored folders.</summary>
    public const int SafetyPollEvery = 30;

    /// <summary>
    /// Ignored-folder activity is reported once this many polls instead of for
    /// every event.
    /// </summary>
    private const int IgnoredEventsLogEvery = 6;

    /// <summary>Entries inside the git directory that hold HEAD and the refs.</summary>
    private static readonly string[] _refsEntries =
    [
        "HEAD", "ORIG_HEAD", "FETCH_HEAD", "packed-refs", "refs"
    ];

    /// <summary>Entries whose appearance or removal marks a merge, cherry-pick, revert or bisect.</summary>
    private static readonly string[] _operationEntries =
    [
        "MERGE_HEAD", "CHERRY_PICK_HEAD", "REVERT_HEAD", "BISECT_LOG", "BISECT_START",
        "rebase-merge", "rebase-apply", "sequencer"
    ];

    /// <summary>
    /// Whether the watched file system treats paths case-insensitively:
    /// Windows and macOS by default, Linux never.
    /// </summary>
    private static readonly StringComparison _pathComparison =
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

    private readonly RepositoryLocation _location;
    private readonly string _workTreeRoot;
    private readonly ILogger<RepositoryWatcher> _logger;
    private readonly TimeSpan _debounce;
    private readonly TimeSpan _pollInterval;
    private readonly Timer _debounceTimer;
    private readonly Timer _pollTimer;
    private readonly GitProcessRunner _runner;

    /// <summary>
    /// The ignore list used to fold events inside ignored folders out of the
    /// pending set; null until the first read finishes, in which case every
    /// event counts.
    /// </summary>
    private RepositoryIgnoreList? _ignoreList;

    /// <summary>
    /// At most one read is in flight; a reload requested meanwhile runs once
    /// it finishes.
    /// </summary>
    private bool _ignoreLoading;
    private bool _ignoreReloadPending;
    private RepositoryFingerprint? _fingerprint;
    private int _pending;
    private int _polls;
    /// <summary>Events inside ignored folders dropped since the last report.</summary>
    private int _ignoredEvents;
    private int _started;
    private int _disposed;
    private readonly List<FileSystemWatcher> _watchers = new();
    private readonly object _ignoreGate = new();
    private readonly CancellationTokenSource _stop = new();

    public RepositoryWatcher(
        RepositoryLocation location,
        ILogger<RepositoryWatcher> logger,
        GitProcessRunner runner,
        TimeSpan? debounce = null,
        TimeSpan? pollInterval = null)
    {
        ArgumentNullException.ThrowIfNull(location);
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(runner);

        _location = location;
        // Normalized to a full path with no trailing separator so it can be compared directly with
        // Path.GetDirectoryName output in IsNewTopLevelDirectory.
        _workTreeRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(location.WorkTreeRoot));
        _logger = logger;
        _runner = runner;
        _debounce = debounce ?? DefaultDebounce;
        _pollInterval = pollInterval ?? DefaultPollInterval;
        // Swapping the pending kinds to zero inside the callback means events arriving while
        // handlers run start a fresh batch and are never lost or raised twice.
        _debounceTimer = new Timer(_ => Raise("debounce", (RepositoryChangeKinds)Interlocked.Exchange(ref _pending, 0)));
        _pollTimer = new Timer(_ => Poll());
    }

    /// <summary>
    /// Raised after a quiet period following watcher events (with the union of
    /// their kinds), and by the poll or a watcher error, when the repository's
    /// governing metadata changed.
    /// </summary>
    public event EventHandler<RepositoryChangedEventArgs>? Changed;

    /// <summary>The ignored folders in effect, for logging and tests; null until the first read finishes.</summary>
    internal RepositoryIgnoreList? IgnoredFolders => Volatile.Read(ref _ignoreList);

    /// <summary>Watches the repository until disposed. Calling it twice is a no-op.</summary>
    public void Start()
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);

        // The exchange makes Start run once even when called concurrently.
        if (Interlocked.Exchange(ref _started, 1) != 0)
        {
            return;
        }

        // The baseline fingerprint is taken before watching begins, so the first poll compares
        // against the state at start rather than reporting every kind.
        _fingerprint = RepositoryFingerprint.Take(_location);
        Watch(_location.WorkTreeRoot);
        Watch(_location.GitDirectory);

        // In a repository without linked worktrees the common directory is the git directory;
        // watching it twice would deliver every event twice.
        if (!PathsEqual(_location.CommonDirectory, _location.GitDirectory))
        {
            Watch(_location.CommonDirectory);
        }

        RequestIgnoreReload();
        // The first poll runs one interval after start, not immediately.
        _pollTimer.Change(_pollInterval, _pollInterval);

        LogStarted(_location.WorkTreeRoot, _watchers.Count, _debounce.TotalMilliseconds, _pollInterval.TotalSeconds);
    }

    /// <summary>Stops the watchers, timers and any in-flight ignore-list read. Idempotent.</summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // Watchers are disposed first so no new events schedule the timers, then the timers, then
        // the in-flight ignore read is cancelled.
        foreach (FileSystemWatcher watcher in _watchers)
        {
            watcher.Dispose();
        }

        _debounceTimer.Dispose();
        _pollTimer.Dispose();
        _stop.Cancel();
        _stop.Dispose();
    }

    /// <summary>
    /// Maps a repository file to the metadata it affects, or
    /// <see cref="RepositoryChangeKinds.None"/> for noise. Paths inside the git
    /// or common directory are classified by their entry; a work-tree path
    /// inside one of <paramref name="ignoredFolders"/> is folded into
    /// <see cref="RepositoryChangeKinds.None"/> as well, since build, dependency
    /// and scratch folders churn constantly and a refresh there is wasted work.
    /// </summary>
    internal static RepositoryChangeKinds Classify(
        RepositoryLocation location,
        string fullPath,
        RepositoryIgnoreList? ignoredFolders = null)
    {
        // The git directory is tried before the common directory, so an entry is classified by
        // whichever of the two it belongs to first.
        foreach (string gitDirectory in new[] { location.GitDirectory, location.CommonDirectory })
        {
            string relative = Path.GetRelativePath(gitDirectory, fullPath);

            // A relative path starting with ".." lies outside this directory, and a rooted result
            // means it is on another volume; either way the path is tried against the next
            // directory and then treated as work tree.
            if (relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative))
            {
                continue;
            }

            // "." is the git directory itself; *.lock files are the temporary files git writes
            // before renaming them into place, so only the final rename is treated as a change.
            if (relative == "." || relative.EndsWith(".lock", StringComparison.OrdinalIgnoreCase))
            {
                return RepositoryChangeKinds.None;
            }

            // Splits on both separators so classification works whichever separator the watcher
            // reports.
            return ClassifyGitEntry(relative.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        }

        // Anything outside the git directories is work tree, unless the ignore list is loaded and
        // contains it.
        return ignoredFolders is not null && ignoredFolders.Contains(fullPath)
                   ? RepositoryChangeKinds.None
                   : RepositoryChangeKinds.WorkTree;
    }

    private static RepositoryChangeKinds ClassifyGitEntry(string[] parts)
    {
        string entry = parts[0];

        if (entry.Equals("index", StringComparison.OrdinalIgnoreCase)
            || entry.StartsWith("sharedindex.", StringComparison.OrdinalIgnoreCase))
        {
            return RepositoryChangeKinds.Index;
        }

        if (_refsEntries.Contains(entry, StringComparer.OrdinalIgnoreCase))
        {
            return RepositoryChangeKinds.Refs;
        }

        if (entry.Equals("config", StringComparison.OrdinalIgnoreCase)
            || entry.Equals("config.worktree", StringComparison.OrdinalIgnoreCase))
        {
            return RepositoryChangeKinds.Config;
        }

        if (_operationEntries.Contains(entry, StringComparer.OrdinalIgnoreCase))
        {
            // An operation marker appearing or disappearing also means the index and refs are
            // being rewritten, so all three kinds are reported.
            return RepositoryChangeKinds.Index | RepositoryChangeKinds.Refs | RepositoryChangeKinds.Operation;
        }

        if (entry.Equals("worktrees", StringComparison.OrdinalIgnoreCase))
        {
            // worktrees/<name>/HEAD moves with every checkout or reset in that
            // worktree; the rest of its gitdir (index, logs) is transient.
            return parts.Length > 2 && !parts[2].Equals("HEAD", StringComparison.OrdinalIgnoreCase)
                       ? RepositoryChangeKinds.None
                       : RepositoryChangeKinds.Refs;
        }

        // .git/info/exclude is not git configuration and is not covered by the
        // work-tree .gitignore watcher either.
        if (entry.Equals("info", StringComparison.OrdinalIgnoreCase)
            && parts.Length == 2
            && parts[1].Equals("exclude", StringComparison.OrdinalIgnoreCase))
        {
            return RepositoryChangeKinds.WorkTree;
        }

        // git submodule init/add/set-url writes .gitmodules (tracked, covered by
        // the work-tree watcher) and copies the URL into the module's config
        // under modules/.
        if (entry.Equals("modules", StringComparison.OrdinalIgnoreCase))
        {
            return RepositoryChangeKinds.WorkTree;
        }

        return RepositoryChangeKinds.None;
    }

    /// <summary>
    /// Watches a directory and its subdirectories; a directory that cannot be
    /// watched is left to the periodic poll.
    /// </summary>
    private void Watch(string directory)
    {
        try
        {
            FileSystemWatcher watcher = new(directory)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite,
                InternalBufferSize = 65536
            };
            watcher.Changed += OnEvent;
            watcher.Created += OnEvent;
            watcher.Deleted += OnEvent;
            watcher.Renamed += OnEvent;
            watcher.Error += OnError;
            watcher.EnableRaisingEvents = true;
            _watchers.Add(watcher);
        }
        catch (Exception exception) when (exception is IOException
                                              or ArgumentException
                                              or UnauthorizedAccessException
                                              or PlatformNotSupportedException)
        {
            LogWatchFailed(directory, exception);
        }
    }

    private void OnEvent(object sender, FileSystemEventArgs e)
    {
        RepositoryIgnoreList? ignoredFolders = Volatile.Read(ref _ignoreList);
        RepositoryChangeKinds kinds = Classify(_location, e.FullPath, ignoredFolders);

        if (e is RenamedEventArgs renamed)
        {
            // The old path of a rename is classified as well, so moving a file out of a watched
            // area into noise still counts as a change.
            kinds |= Classify(_location, renamed.OldFullPath, ignoredFolders);
        }

        if (kinds == RepositoryChangeKinds.None)
        {
            // Only drops caused by the ignore list are counted; git-directory noise such as lock
            // files is not.
            if (ignoredFolders is not null && ignoredFolders.Contains(e.FullPath))
            {
                Interlocked.Increment(ref _ignoredEvents);
            }
            return;
        }

        // This runs only for events that survived classification, so .gitignore files inside
        // ignored folders never trigger a reload.
        if (MayChangeIgnoreRules(e.FullPath)
            || (e is RenamedEventArgs renamedFrom && MayChangeIgnoreRules(renamedFrom.OldFullPath))
            || IsNewTopLevelDirectory(e))
        {
            RequestIgnoreReload();
        }

        LogEvent(e.ChangeType, e.FullPath);
        // The pending kinds are a bit union of flags, so concurrent events from different watchers
        // combine without locking.
        Interlocked.Or(ref _pending, (int)kinds);

        if (_disposed == 0)
        {
            // Each relevant event pushes the one-shot timer back, so a burst raises once, about
            // 300 ms after its last event with the default debounce. The disposed check avoids
            // rescheduling a timer that Dispose is tearing down.
            _debounceTimer.Change(_debounce, Timeout.InfiniteTimeSpan);
        }
    }

    private void OnError(object sender, ErrorEventArgs e)
    {
        LogOverflow(e.GetException());
        // An error or overflow means events may have been lost, so every kind is reported at once
        // and no debounce is applied.
        Raise("error", RepositoryChangeKinds.All);
    }

    #region Polled fingerprint trigger

    /// <summary>
    /// Compares a fresh fingerprint of HEAD, the refs, the index and the
    /// in-progress markers with the previous one. Every
    /// <see cref="SafetyPollEvery"/>th poll also reports a work-tree change and
    /// re-reads the ignored folders, in case a watcher event was missed.
    /// </summary>
    private void Poll()
    {
        if (_disposed != 0)
        {
            return;
        }
        RepositoryFingerprint now = RepositoryFingerprint.Take(_location);
        // The exchange publishes the new baseline and fetches the old one in one step; a null
        // previous fingerprint makes the poll report every kind.
        RepositoryFingerprint? previous = Interlocked.Exchange(ref _fingerprint, now);
        RepositoryChangeKinds kinds = previous is null ? RepositoryChangeKinds.All : now.DifferenceFrom(previous);
        int polls = Interlocked.Increment(ref _polls);

        // With the defaults this is every 30 × 10 s, so a forced work-tree refresh and ignore-list
        // re-read happen about every five minutes.
        if (polls % SafetyPollEvery == 0)
        {
            kinds |= RepositoryChangeKinds.WorkTree;
            RequestIgnoreReload();
        }

        // Dropped events are reported as one count every few polls instead of
        // one log line each.
        if (polls % IgnoredEventsLogEvery == 0)
        {
            int ignored = Interlocked.Exchange(ref _ignoredEvents, 0);

            if (ignored > 0)
            {
                LogIgnoredEvents(ignored, _location.WorkTreeRoot);
            }
        }

        Raise("poll", kinds);
    }

    #endregion

    private void Raise(string reason, RepositoryChangeKinds kinds)
    {
        if (_disposed != 0 || kinds == RepositoryChangeKinds.None)
        {
            return;
        }

        if (reason != "poll")
        {
            // Watcher-driven raises re-take the fingerprint so the next poll compares against the
            // state already reported and does not signal the same change again.
            _fingerprint = RepositoryFingerprint.Take(_location);
        }

        LogChanged(reason, kinds);
        Changed?.Invoke(this, new RepositoryChangedEventArgs(kinds));
    }

    #region Ignored folders

    /// <summary>
    /// Re-reads the repository's ignored folders: at start, from the periodic
    /// safety poll, and whenever a .gitignore-style file is rewritten. At most
    /// one read runs at a time; a rewrite noticed behind it costs one additional
    /// read once the current one finishes.
    /// </summary>
    private void RequestIgnoreReload()
    {
        // The gate makes the loading and pending flags change together, so a reload request and
        // the end of a read cannot both miss each other.
        lock (_ignoreGate)
        {
            if (_disposed != 0)
            {
                return;
            }
            if (_ignoreLoading)
            {
                _ignoreReloadPending = true;
                return;
            }
            _ignoreLoading = true;
        }
        // Not awaited; ReloadIgnoreListAsync handles its own failures and cancellation.
        _ = ReloadIgnoreListAsync(_runner);
    }

    private async Task ReloadIgnoreListAsync(GitProcessRunner runner)
    {
        try
        {
            while (true)
            {
                RepositoryIgnoreList? list = null;

                try
                {
                    list = await RepositoryIgnoreList.ReadAsync(runner, _location.WorkTreeRoot, _stop.Token)
                                                     .ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    // A failure caused by disposal ends the loop quietly instead of logging a
                    // warning.
                    if (Volatile.Read(ref _disposed) != 0)
                    {
                        return;
                    }
                    LogIgnoreListFailed(exception, _location.WorkTreeRoot);
                }

                if (Volatile.Read(ref _disposed) != 0)
                {
                    return;
                }
                // A failed read stores null, so every work-tree event counts as a change until a
                // later read succeeds.
                Volatile.Write(ref _ignoreList, list);

                if (list is not null)
                {
                    LogIgnoreListLoaded(_location.WorkTreeRoot, list.Count);
                }

                // A reload requested during the read loops once more instead of starting a second
                // concurrent read.
                lock (_ignoreGate)
                {
                    if (!_ignoreReloadPending)
                    {
                        _ignoreLoading = false;
                        return;
                    }
                    _ignoreReloadPending = false;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // disposed while reading
        }
        finally
        {
            bool again;

            // Also runs on cancellation or early return, so the loading flag is always cleared; a
            // queued reload is re-requested, and RequestIgnoreReload does nothing after disposal.
            lock (_ignoreGate)
            {
                again = _ignoreReloadPending;
                _ignoreReloadPending = false;
                _ignoreLoading = false;
            }

            if (again)
            {
                RequestIgnoreReload();
            }
        }
    }

    /// <summary>
    /// Whether editing this file may change which folders are ignored:
    /// a .gitignore anywhere in the work tree, or the repository's
    /// .git/info/exclude and configuration.
    /// </summary>
    private bool MayChangeIgnoreRules(string fullPath)
    {
        if (Path.GetFileName(fullPath).Equals(".gitignore", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        foreach (string gitDirectory in new[] { _location.GitDirectory, _location.CommonDirectory })
        {
            string relative = Path.GetRelativePath(gitDirectory, fullPath);

            if (relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative))
            {
                continue;
            }

            // Path.Combine produces the platform separator, matching the relative path built from
            // the event.
            if (relative.Equals(Path.Combine("info", "exclude"), StringComparison.OrdinalIgnoreCase)
                || relative.Equals("config", StringComparison.OrdinalIgnoreCase)
                || relative.Equals("config.worktree", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Whether the event creates or renames a directory directly under the
    /// work-tree root; such a folder may be ignored, so the ignore list is
    /// re-read.
    /// </summary>
    private bool IsNewTopLevelDirectory(FileSystemEventArgs e)
    {
        if (e.ChangeType is not (WatcherChangeTypes.Created or WatcherChangeTypes.Renamed))
        {
            return false;
        }

        // Trimming the trailing separator makes GetDirectoryName return the parent folder rather
        // than the folder itself.
        string trimmed = Path.TrimEndingDirectorySeparator(e.FullPath);

        // Directory.Exists filters out new files and folders that were already removed again by
        // the time the event is handled.
        return string.Equals(Path.GetDirectoryName(trimmed), _workTreeRoot, _pathComparison)
               && Directory.Exists(trimmed);
    }

    /// <summary>
    /// Comparison is case-insensitive on every platform and ignores trailing separators of either
    /// kind.
    /// </summary>
    private static bool PathsEqual(string a, string b) =>
        string.Equals(
            Path.GetFullPath(a).TrimEnd('/', '\\'),
            Path.GetFullPath(b).TrimEnd('/', '\\'),
            StringComparison.OrdinalIgnoreCase);

    #endregion

    #region Logging

    [LoggerMessage(EventId = 1600, EventName = "Git.WatcherStarted",
        Level = LogLevel.Debug,
        Message = "Watching {WorkTree}: {WatcherCount} watchers, debounce {DebounceMs} ms, poll every {PollSeconds} s")]
    private partial void LogStarted(string workTree, int watcherCount, double debounceMs, double pollSeconds);

    [LoggerMessage(EventId = 1601, EventName = "Git.WatcherFailed",
        Level = LogLevel.Warning,
        Message = "Cannot watch {Directory}; changes there are picked up by the periodic poll")]
    private partial void LogWatchFailed(string directory, Exception exception);

    [LoggerMessage(EventId = 1602, EventName = "Git.WatcherOverflow",
        Level = LogLevel.Warning,
        Message = "File watcher overflow or error; a full refresh is requested")]
    private partial void LogOverflow(Exception exception);

    [LoggerMessage(EventId = 1603, EventName = "Git.WatcherEvent",
        Level = LogLevel.Trace, Message = "{ChangeType}: {Path}")]
    private partial void LogEvent(WatcherChangeTypes changeType, string path);

    [LoggerMessage(EventId = 1604, EventName = "Git.WatcherChanged",
        Level = LogLevel.Trace,
        Message = "Repository change signalled ({Reason}): {Kinds}")]
    private partial void LogChanged(string reason, RepositoryChangeKinds kinds);

    [LoggerMessage(EventId = 1605, EventName = "Git.IgnoreListLoaded",
        Level = LogLevel.Debug,
        Message = "Ignored folders of {WorkTree}: {FolderCount}; events inside them are dropped")]
    private partial void LogIgnoreListLoaded(string workTree, int folderCount);

    [LoggerMessage(EventId = 1606, EventName = "Git.IgnoreListFailed",
        Level = LogLevel.Warning,
        Message = "Cannot read the ignored folders of {WorkTree}; every work-tree event counts as a change")]
    private partial void LogIgnoreListFailed(Exception exception, string workTree);

    [LoggerMessage(EventId = 1608, EventName = "Git.WatcherIgnoredEvents",
        Level = LogLevel.Debug,
        Message = "Dropped {Count} events inside ignored folders of {WorkTree} since the last report")]
    private partial void LogIgnoredEvents(int count, string workTree);
    #endregion
}
