using System.Collections.Immutable;
using Graft.Application.Repositories;
using Graft.Application.Settings;
using Graft.Core.Git;
using Graft.Core.Text;
using Microsoft.Extensions.Logging;

namespace Graft.Application.Workspaces;

/// <summary>
/// The set of repositories the application has open, and the one being shown.
/// </summary>
/// <remarks>
/// <para>
/// Repositories are kept in an insertion order that the caller moves explicitly
/// (the sidebar reordering).
/// </para>
/// <para>
/// Every operation is asynchronous. Restore and switch rebuild the whole set:
/// restore opens the configured workspace from scratch, switch replaces it with
/// another.
/// </para>
/// </remarks>
public sealed partial class Workspace : IAsyncDisposable
{
    private readonly IRepositoryOpener _opener;
    private readonly Func<RepositoryLocation, RepositorySession> _createSession;
    private readonly UserSettingsStore _store;
    private readonly RecentRepositories _recent;
    private readonly ILogger<Workspace> _logger;

    /// <summary>
    /// Serializes restore against repository operations (open, close, activate, move).
    /// </summary>
    /// <remarks>
    /// Restore spans several opens, so a close landing between two of them would
    /// leave the rebuilt set persisting a path that was just removed. It is always
    /// taken before <see cref="_gate"/>.
    /// </remarks>
    private readonly SemaphoreSlim _operations = new(1, 1);
    /// <summary>
    /// Guards the fields below, including _disposed. It is held only for short, synchronous
    /// updates: change events are collected while it is held and raised after it is released, and
    /// session disposal and repository discovery run outside it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    private ImmutableArray<WorkspaceRepository> _repositories = ImmutableArray<WorkspaceRepository>.Empty;
    private WorkspaceRepository? _active;
    private string? _workspaceId;
    private bool _disposed;

    public Workspace(
        IRepositoryOpener opener,
        Func<RepositoryLocation, RepositorySession> createSession,
        UserSettingsStore store,
        RecentRepositories recent,
        ILogger<Workspace> logger)
    {
        ArgumentNullException.ThrowIfNull(opener);
        ArgumentNullException.ThrowIfNull(createSession);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(recent);
        ArgumentNullException.ThrowIfNull(logger);

        _opener = opener;
        _createSession = createSession;
        _store = store;
        _recent = recent;
        _logger = logger;
    }

    public event EventHandler<WorkspaceRepositoryEventArgs>? RepositoryOpened;
    public event EventHandler<WorkspaceRepositoryEventArgs>? RepositoryClosed;
    public event EventHandler<WorkspaceRepositoryEventArgs>? ActiveChanged;
    public event EventHandler? Reordered;

    /// <summary>The open repositories, in sidebar order.</summary>
    public IReadOnlyList<WorkspaceRepository> Repositories => _repositories;

    /// <summary>The repository the window is showing, or null before one is opened.</summary>
    public WorkspaceRepository? Active => _active;

    /// <summary>
    /// Opens the repository that contains <paramref name="path"/>, activating it.
    /// </summary>
    /// <remarks>
    /// Opening activates: it is both an open and a switch. A Git failure is not a
    /// cancellation — it comes back in the result, and the workspace is unchanged.
    /// </remarks>
    public async Task<WorkspaceOpenResult> OpenAsync(string path, CancellationToken cancellationToken)
    {
        await _operations.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await OpenCoreAsync(path, recordRecent: true, persist: true, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _operations.Release();
        }
    }

    /// <summary>
    /// Makes an already-open repository the active one. Returns false when the
    /// path is not in the workspace.
    /// </summary>
    public async Task<bool> ActivateAsync(string path, CancellationToken cancellationToken)
    {
        await _operations.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await ActivateCoreAsync(path, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _operations.Release();
        }
    }

    private async Task<bool> ActivateCoreAsync(string path, CancellationToken cancellationToken)
    {
        string? key = TryNormalize(path);
        // Handlers are queued rather than invoked here. SemaphoreSlim is not reentrant, so a
        // handler that called back into the workspace while the gate was held would wait on it
        // forever.
        var events = new List<Action>();
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            WorkspaceRepository? repository = key is null ? null : Find(key);
            if (repository is null)
            {
                return false;
            }

            SetActive(repository, events);
            Persist();
            return true;
        }
        finally
        {
            _gate.Release();
            Raise(events);
        }
    }

    /// <summary>
    /// Closes the repository that contains <paramref name="path"/>, if it is open,
    /// and disposes its session.
    /// </summary>
    public async Task<bool> CloseAsync(string path, CancellationToken cancellationToken)
    {
        await _operations.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await CloseCoreAsync(path, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _operations.Release();
        }
    }

    private async Task<bool> CloseCoreAsync(string path, CancellationToken cancellationToken)
    {
        string? key = TryNormalize(path);
        var events = new List<Action>();
        WorkspaceRepository closed;

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            closed = key is null ? null! : Find(key)!;
            if (closed is null)
            {
                return false;
            }

            int index = _repositories.IndexOf(closed);
            _repositories = _repositories.RemoveAt(index);

            if (ReferenceEquals(_active, closed))
            {
                // The selection moves to the neighbour that slid into the closed slot, or to the
                // new last item. Closing index 2 of [a, b, c] leaves [a, b], and Min(2, 1) = 1
                // selects b. Closing index 0 of the same set selects b at index 0. An empty set
                // leaves nothing active.
                SetActive(_repositories.IsEmpty ? null : _repositories[Math.Min(index, _repositories.Length - 1)], events);
            }

            // The event for the closed repository is queued after any ActiveChanged, so handlers
            // see the new selection first.
            events.Add(() => RepositoryClosed?.Invoke(this, new WorkspaceRepositoryEventArgs(closed)));
            Persist();

            LogClosed(closed.Path);
        }
        finally
        {
            _gate.Release();
        }

        // Events are raised before the session is disposed, so RepositoryClosed handlers still
        // receive a session that has not yet been disposed.
        Raise(events);

        // Outside the gate: disposing the session may take a while.
        await closed.Session.DisposeAsync().ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Moves an open repository to a new position — the sidebar ordering the user
    /// sets. Returns false when the path is not in the workspace.
    /// </summary>
    public async Task<bool> MoveAsync(string path, int newIndex, CancellationToken cancellationToken)
    {
        await _operations.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await MoveCoreAsync(path, newIndex, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _operations.Release();
        }
    }

    private async Task<bool> MoveCoreAsync(string path, int newIndex, CancellationToken cancellationToken)
    {
        string? key = TryNormalize(path);
        bool raised = false;

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            WorkspaceRepository? repository = key is null ? null : Find(key);
            if (repository is null)
            {
                return false;
            }

            // Checked only after the lookup, so an unknown path returns false even with an
            // out-of-range index. The valid range is 0 to Length - 1 because the insert happens
            // after the removal. Moving a to 2 in [a, b, c] gives [b, c] and then [b, c, a].
            ArgumentOutOfRangeException.ThrowIfNegative(newIndex);
            ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(newIndex, _repositories.Length);

            int oldIndex = _repositories.IndexOf(repository);
            if (oldIndex != newIndex)
            {
                // Remove-then-insert means newIndex is always the final position — no
                // "+1 when moving down" adjustment to get wrong.
                _repositories = _repositories.RemoveAt(oldIndex).Insert(newIndex, repository);
                Persist();
                LogReordered(repository.Path, newIndex);
                raised = true;
            }

            return true;
        }
        finally
        {
            _gate.Release();
            if (raised)
            {
                Reordered?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// Restores the configured workspace: opens every persisted repository and
    /// activates the one the settings recorded.
    /// </summary>
    /// <remarks>
    /// Each repository is reopened through the same path as an interactive open,
    /// so one that has gone missing comes back as a result rather than an exception.
    /// </remarks>
    public async Task<WorkspaceRestoreResult> RestoreAsync(CancellationToken cancellationToken)
    {
        await _operations.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await RestoreCoreAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _operations.Release();
        }
    }

    private async Task<WorkspaceRestoreResult> RestoreCoreAsync(CancellationToken cancellationToken)
    {
        UserSettings settings = _store.Load();
        // An id set by an earlier switch or persist takes precedence over the stored active
        // workspace. On the first restore _workspaceId is still null, so the settings decide.
        WorkspaceSettings? workspace = FindSettings(settings, _workspaceId) ?? settings.ActiveWorkspaceSettings;
        _workspaceId = workspace?.Id;
        ImmutableArray<string> persisted = workspace?.OpenRepositories ?? ImmutableArray<string>.Empty;

        var opened = new List<WorkspaceRepository>();
        var missing = new List<MissingRepository>();

        foreach (string path in persisted)
        {
            // Restore neither adds to the recent list nor writes the settings on each open.
            // Persisting mid-loop would save a partial set. The single save comes from the
            // activation below.
            WorkspaceOpenResult result = await OpenCoreAsync(
                path, recordRecent: false, persist: false, cancellationToken).ConfigureAwait(false);

            if (result.Repository is { } repository)
            {
                opened.Add(repository);
            }
            else
            {
                missing.Add(new MissingRepository(path, result.Error ?? Texts.Get("App.Workspace.92")));
            }
        }

        // The repository the workspace was showing, if it could be put back;
        // otherwise the first one that could, so the window never opens onto
        // repositories with none active.
        string? wanted = workspace?.ActiveRepository;
        string? wantedKey = wanted is null ? null : TryNormalize(wanted);
        if (wantedKey is not null && Find(wantedKey) is not null)
        {
            // Calls the Core variant because _operations is already held by RestoreAsync or
            // SwitchAsync. Going through ActivateAsync would wait on a semaphore this call chain
            // already owns. This activation is also the only point where a restore persists, and
            // only if something was found to activate.
            await ActivateCoreAsync(wantedKey, cancellationToken).ConfigureAwait(false);
        }
        else if (opened.Count > 0)
        {
            // Path is already a normalized key, so normalizing it again in ActivateCoreAsync finds
            // the same entry.
            await ActivateCoreAsync(opened[0].Path, cancellationToken).ConfigureAwait(false);
        }

        LogRestored(opened.Count, missing.Count);
        return new WorkspaceRestoreResult(opened, missing);
    }

    /// <summary>
    /// Switches to another workspace: closes every open repository — disposing its
    /// session — and restores the target workspace.
    /// </summary>
    /// <remarks>
    /// Switching replaces the set rather than adding to it, so the active
    /// repository becomes whatever the target workspace had open.
    ///
    /// Switching persists which workspace is active BEFORE rebuilding, so a crash
    /// mid-restore restores the workspace the user asked for rather than the one
    /// they left.
    /// </remarks>
    /// <returns>Null when <paramref name="workspaceId"/> is not a known workspace or is already the current one.</returns>
    public async Task<WorkspaceRestoreResult?> SwitchAsync(string workspaceId, CancellationToken cancellationToken)
    {
        await _operations.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await SwitchCoreAsync(workspaceId, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _operations.Release();
        }
    }

    private async Task<WorkspaceRestoreResult?> SwitchCoreAsync(string workspaceId, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(workspaceId);

        // Ordinal comparison: ids differing only in case count as different workspaces.
        if (string.Equals(workspaceId, _workspaceId, StringComparison.Ordinal))
        {
            return null;
        }

        UserSettings settings = _store.Load();
        WorkspaceSettings? target = FindSettings(settings, workspaceId);
        if (target is null)
        {
            return null;
        }

        // Initialized so it is definitely assigned when the gate wait is cancelled before the try
        // block runs.
        ImmutableArray<WorkspaceRepository> previous = ImmutableArray<WorkspaceRepository>.Empty;
        var events = new List<Action>();

        // The set and the active repository are read together under the gate so no
        // open, close, or move runs between the snapshot and the clear below.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A disposed workspace is detected before anything is cleared, so the set stays empty
            // and no events are queued.
            ObjectDisposedException.ThrowIf(_disposed, this);

            previous = _repositories;
            _repositories = ImmutableArray<WorkspaceRepository>.Empty;
            SetActive(null, events);

            foreach (WorkspaceRepository repository in previous)
            {
                events.Add(() => RepositoryClosed?.Invoke(this, new WorkspaceRepositoryEventArgs(repository)));
            }

            // Set under the gate, before restore, so the RestoreCoreAsync call below resolves this
            // workspace through FindSettings.
            _workspaceId = target.Id;
        }
        finally
        {
            _gate.Release();
            Raise(events);
        }

        // Outside the gate: each session is disposed.
        foreach (WorkspaceRepository repository in previous)
        {
            await repository.Session.DisposeAsync().ConfigureAwait(false);
        }

        // Persist which workspace is active BEFORE restoring it, and only once
        // the close above has completed. A failure here is logged, not surfaced:
        // the switch still goes on.
        try
        {
            // Runs only after every previous session has been disposed. A failed write is logged
            // and the switch still continues, because the restore below does not depend on it.
            _store.Update(settings => settings with { ActiveWorkspace = target.Id });
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            LogPersistFailed(exception);
        }

        WorkspaceRestoreResult result = await RestoreCoreAsync(cancellationToken).ConfigureAwait(false);
        LogSwitched(target.Id, result.Opened.Count);
        return result;
    }

    /// <summary>Disposes every open session.</summary>
    public async ValueTask DisposeAsync()
    {
        // No token: disposal waits for any in-flight operation to finish instead of being
        // abandoned.
        await _operations.WaitAsync().ConfigureAwait(false);
        try
        {
            await DisposeCoreAsync().ConfigureAwait(false);
        }
        finally
        {
            _operations.Release();
        }
    }

    private async ValueTask DisposeCoreAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        ImmutableArray<WorkspaceRepository> open;
        try
        {
            // A repeated dispose returns here, so each session is disposed at most once.
            if (_disposed)
            {
                return;
            }

            // Set under the gate so a later open or switch sees it and throws
            // ObjectDisposedException.
            _disposed = true;
            open = _repositories;
            _repositories = ImmutableArray<WorkspaceRepository>.Empty;
            _active = null;
        }
        finally
        {
            _gate.Release();
        }

        // Outside the gate, as every other dispose path here is.
        foreach (WorkspaceRepository repository in open)
        {
            await repository.Session.DisposeAsync().ConfigureAwait(false);
        }
    }

    private async Task<WorkspaceOpenResult> OpenCoreAsync(
        string path,
        bool recordRecent,
        bool persist,
        CancellationToken cancellationToken)
    {
        // Null means RepositoryPathKey.Normalize rejected the path with ArgumentException. That is
        // reported as a failed result, not thrown.
        string? requestedKey = TryNormalize(path);
        if (requestedKey is null)
        {
            return new WorkspaceOpenResult(
                WorkspaceOpenStatus.Failed, null, Texts.Format("App.Workspace.93", path));
        }

        // An already-open repository is only activated.
        WorkspaceOpenResult? existing = await ActivateExistingAsync(requestedKey, cancellationToken)
            .ConfigureAwait(false);
        if (existing is not null)
        {
            return existing;
        }

        // Outside the gate: discovery is the slow part.
        Repositories.RepositoryOpenResult result = await _opener.OpenAsync(requestedKey, cancellationToken)
            .ConfigureAwait(false);

        RepositoryLocation? location = result.Location;
        if (location is null)
        {
            // Falls back to a generic message when the opener gives neither a location nor an
            // error.
            string error = result.Error ?? Texts.Get("App.Workspace.92");
            LogOpenFailed(requestedKey, error);
            return new WorkspaceOpenResult(WorkspaceOpenStatus.Failed, null, error);
        }

        // Keyed by what discovery found, not what was typed: the path the user
        // opened and the worktree the repository actually lives in need not be the
        // same string.
        string key = RepositoryPathKey.Normalize(location.WorkTreeRoot);
        var events = new List<Action>();

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            // A path inside an already-open repository resolves to it here; it is
            // activated rather than added twice.
            WorkspaceRepository? already = Find(key);
            if (already is not null)
            {
                SetActive(already, events);
                if (persist)
                {
                    Persist();
                }

                LogAlreadyOpen(key);
                return new WorkspaceOpenResult(WorkspaceOpenStatus.AlreadyOpen, already, Error: null);
            }

            // The session is created only once the path is known to be new, so a duplicate never
            // creates a session that would need disposing.
            var repository = new WorkspaceRepository(key, location, _createSession(location));
            _repositories = _repositories.Add(repository);

            events.Add(() => RepositoryOpened?.Invoke(this, new WorkspaceRepositoryEventArgs(repository)));
            SetActive(repository, events);

            if (persist)
            {
                Persist();
            }

            LogOpened(key);

            if (recordRecent)
            {
                _recent.Add(key);
            }

            return new WorkspaceOpenResult(WorkspaceOpenStatus.Opened, repository, Error: null);
        }
        finally
        {
            _gate.Release();
            Raise(events);
        }
    }

    /// <summary>Activates <paramref name="key"/> when it is already open, under the gate.</summary>
    private async Task<WorkspaceOpenResult?> ActivateExistingAsync(string key, CancellationToken cancellationToken)
    {
        var events = new List<Action>();
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            WorkspaceRepository? existing = Find(key);
            if (existing is null)
            {
                return null;
            }

            SetActive(existing, events);
            // Persisted even during restore, where persist is false, because the active repository
            // changed.
            Persist();
            LogAlreadyOpen(key);
            return new WorkspaceOpenResult(WorkspaceOpenStatus.AlreadyOpen, existing, Error: null);
        }
        finally
        {
            _gate.Release();
            Raise(events);
        }
    }

    /// <summary>A workspace by id; null when the id is null or unknown.</summary>
    private static WorkspaceSettings? FindSettings(UserSettings settings, string? workspaceId)
    {
        return workspaceId is null
            ? null
            : settings.Workspaces.FirstOrDefault(w => w.Id == workspaceId);
    }

    /// <summary>
    /// Turns a rejected path into null so callers can return false or a failed result instead of
    /// throwing.
    /// </summary>
    private static string? TryNormalize(string path)
    {
        try
        {
            return RepositoryPathKey.Normalize(path);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Compares with RepositoryPathKey.Comparer, so equality follows the key's own rules rather
    /// than plain string equality.
    /// </summary>
    private WorkspaceRepository? Find(string key) =>
        _repositories.FirstOrDefault(r => RepositoryPathKey.Comparer.Equals(r.Path, key));

    private void SetActive(WorkspaceRepository? repository, List<Action> events)
    {
        // Reselecting the current repository, or null when nothing is active, raises no
        // ActiveChanged event.
        if (ReferenceEquals(_active, repository))
        {
            return;
        }

        _active = repository;
        // The repository is captured in the closure. It may be null, which means nothing is
        // active.
        events.Add(() => ActiveChanged?.Invoke(this, new WorkspaceRepositoryEventArgs(repository)));
        LogActiveChanged(repository?.Path);
    }

    private static void Raise(List<Action> events)
    {
        foreach (Action raise in events)
        {
            raise();
        }
    }

    /// <summary>
    /// Writes the open set back to the settings — as the active workspace's entry,
    /// preserving its name and recent repositories.
    /// </summary>
    private void Persist()
    {
        try
        {
            _store.Update(settings =>
            {
                // The first persist fixes _workspaceId for the rest of the instance's life. It
                // uses the stored active id, or "main" when there is none.
                string id = _workspaceId ??= settings.ActiveWorkspace ?? "main";
                WorkspaceSettings? existing = settings.Workspaces.FirstOrDefault(w => w.Id == id);
                // -1 means this workspace has no entry yet. The updated entry is then appended
                // rather than replacing an existing one.
                int index = existing is null ? -1 : settings.Workspaces.IndexOf(existing);

                // Recent repositories and the name are carried over from the existing entry. Only
                // the open set and the active path are rewritten.
                ImmutableArray<RecentRepository> recents = existing?.RecentRepositories ?? ImmutableArray<RecentRepository>.Empty;

                var updated = new WorkspaceSettings(
                    id,
                    existing?.Name ?? string.Empty,
                    _repositories.Select(r => r.Path).ToImmutableArray(),
                    _active?.Path,
                    recents);

                return settings with
                {
                    Workspaces = index >= 0 ? settings.Workspaces.SetItem(index, updated) : settings.Workspaces.Add(updated),
                };
            });
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            LogPersistFailed(exception);
        }
    }

    [LoggerMessage(EventId = 6900, EventName = "App.WorkspaceOpened",
        Level = LogLevel.Information,
        Message = "Repository {Path} opened in the workspace")]
    private partial void LogOpened(string path);

    [LoggerMessage(EventId = 6901, EventName = "App.WorkspaceAlreadyOpen",
        Level = LogLevel.Debug,
        Message = "Repository {Path} is already open, activated")]
    private partial void LogAlreadyOpen(string path);

    [LoggerMessage(EventId = 6902, EventName = "App.WorkspaceOpenFailed",
        Level = LogLevel.Warning,
        Message = "Repository {Path} could not be opened: {Error}")]
    private partial void LogOpenFailed(string path, string error);

    [LoggerMessage(EventId = 6903, EventName = "App.WorkspaceClosed",
        Level = LogLevel.Information,
        Message = "Repository {Path} closed")]
    private partial void LogClosed(string path);

    [LoggerMessage(EventId = 6904, EventName = "App.WorkspaceActiveChanged",
        Level = LogLevel.Debug,
        Message = "Active repository is now {Path}")]
    private partial void LogActiveChanged(string? path);

    [LoggerMessage(EventId = 6905, EventName = "App.WorkspaceReordered",
        Level = LogLevel.Debug,
        Message = "Repository {Path} moved to position {Index}")]
    private partial void LogReordered(string path, int index);

    [LoggerMessage(EventId = 6906, EventName = "App.WorkspaceRestored",
        Level = LogLevel.Information,
        Message = "Workspace restored: {Opened} opened, {Missing} missing")]
    private partial void LogRestored(int opened, int missing);

    [LoggerMessage(EventId = 6907, EventName = "App.WorkspacePersistFailed",
        Level = LogLevel.Warning,
        Message = "The workspace could not be saved to the settings")]
    private partial void LogPersistFailed(Exception exception);

    [LoggerMessage(EventId = 6908, EventName = "App.WorkspaceSwitched",
        Level = LogLevel.Information,
        Message = "Switched to workspace {WorkspaceId}: {Opened} repositories restored")]
    private partial void LogSwitched(string workspaceId, int opened);
}
