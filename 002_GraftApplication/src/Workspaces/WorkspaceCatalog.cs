using Graft.Application.Repositories;
using Graft.Sdk;
using global::System.Collections.Immutable;
using Microsoft.Extensions.Logging;

namespace Graft.Application.Workspaces;

/// <summary>
/// User-facing create / rename / delete / switch / list operations over the
/// persisted <see cref="Settings.UserSettings.Workspaces"/>. Operations are
/// serialized by a semaphore so concurrent callers can't interleave the
/// load-modify-save cycle silently losing each other's writes.
/// </summary>
public sealed partial class WorkspaceCatalog : IDisposable
{
    private readonly Settings.UserSettingsStore _store;
    private readonly Workspace _workspace;
    private readonly ILogger<WorkspaceCatalog> _logger;
    /// <summary>
    /// Capacity one makes this a mutex around every mutating operation; reads through List and
    /// Active take no lock and may see a state between steps.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public WorkspaceCatalog(
        Settings.UserSettingsStore store,
        Workspace workspace,
        ILogger<WorkspaceCatalog> logger)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(workspace);
        ArgumentNullException.ThrowIfNull(logger);
        _store = store;
        _workspace = workspace;
        _logger = logger;
    }

    /// <summary>Every known workspace, as API DTOs.</summary>
    public IReadOnlyList<WorkspaceInfo> List()
        => [.. _store.Load().Workspaces.Select(w => new WorkspaceInfo(w.Id, w.DisplayName))];

    /// <summary>The active workspace, or <c>null</c> when there is none.</summary>
    public WorkspaceInfo? Active
    {
        get
        {
            var w = _store.Load().ActiveWorkspaceSettings;
            return w is null ? null : new WorkspaceInfo(w.Id, w.DisplayName);
        }
    }

    /// <summary>Bootstrap restore of the active workspace.</summary>
    public Task<WorkspaceRestoreResult> RestoreAsync(CancellationToken cancellationToken)
        => _workspace.RestoreAsync(cancellationToken);

    /// <summary>Switch the active workspace. Returns the new workspace's restore result.</summary>
    public async Task<WorkspaceRestoreResult> SwitchAsync(string id, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Switch takes the same gate so a switch cannot land between another operation's load
            // and its save.
            return await _workspace.SwitchAsync(id, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Create a new empty workspace and switch to it. Returns the created info, or <c>null</c> when the name is empty.</summary>
    public async Task<WorkspaceInfo?> CreateAsync(string name, CancellationToken cancellationToken)
    {
        // Trimming runs before the gate, so an empty or whitespace name returns null without
        // waiting; a null name throws here.
        var trimmed = name.Trim();
        if (trimmed.Length == 0)
        {
            return null;
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A fresh GUID in "N" form (32 hex digits, no hyphens) means names may repeat; only
            // the id must be unique.
            var info = new WorkspaceInfo(Guid.NewGuid().ToString("N"), trimmed);
            _store.Update(current => current with
            {
                Workspaces = current.Workspaces.Add(new Settings.WorkspaceSettings(
                    info.Id,
                    info.Name,
                    [],
                    null,
                    global::System.Collections.Immutable.ImmutableArray<global::Graft.Application.Settings.RecentRepository>.Empty)),
            });
            // The switch happens after the new entry is saved, so the target id already exists
            // when it is looked up.
            await _workspace.SwitchAsync(info.Id, cancellationToken).ConfigureAwait(false);
            LogCreated(info.Id, info.Name);
            return info;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Rename a workspace. Returns <c>false</c> if the id is unknown or the name is empty.</summary>
    public async Task<bool> RenameAsync(string id, string name)
    {
        var trimmed = name.Trim();
        if (trimmed.Length == 0)
        {
            return false;
        }

        // Rename takes no cancellation token, so this wait cannot be cancelled.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var current = _store.Load();
            var target = current.Workspaces.FirstOrDefault(w => w.Id == id);
            if (target is null)
            {
                return false;
            }

            // The id is looked up again inside the update because the stored settings may differ
            // from the copy loaded above; an entry gone by then leaves the settings unchanged
            // while the method still returns true.
            _store.Update(u =>
            {
                var existing = u.Workspaces.FirstOrDefault(w => w.Id == id);
                return existing is null
                    ? u
                    : u with
                    {
                        Workspaces = u.Workspaces.SetItem(
                            u.Workspaces.IndexOf(existing),
                            existing with { Name = trimmed }),
                    };
            });
            LogRenamed(id, trimmed);
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Delete a workspace. Refuses if it is the only one; switches first when the deleted workspace was active.</summary>
    public async Task<bool> DeleteAsync(string id, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var current = _store.Load();
            var target = current.Workspaces.FirstOrDefault(w => w.Id == id);
            // At least one workspace always remains, so there is always a fallback to switch to.
            if (target is null || current.Workspaces.Length <= 1)
            {
                return false;
            }

            // The active workspace is moved off the doomed id before removal, so the saved
            // settings never name a deleted workspace as active. If the switch throws, nothing is
            // removed.
            if (current.ActiveWorkspace == id)
            {
                // The fallback is the first other workspace in stored order, not the most recently
                // used one.
                var fallback = current.Workspaces.First(w => w.Id != id).Id;
                await _workspace.SwitchAsync(fallback, cancellationToken).ConfigureAwait(false);
            }

            _store.Update(u => u with
            {
                Workspaces = u.Workspaces.RemoveAll(w => w.Id == id),
            });
            LogDeleted(id);
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Disposing while an operation still holds the gate makes its later Release throw
    /// ObjectDisposedException.
    /// </summary>
    public void Dispose() => _gate.Dispose();

    /// <summary>Workspace was created.</summary>
    [LoggerMessage(EventId = 6910, EventName = "App.WorkspaceCreated", Level = LogLevel.Information, Message = "Workspace {Id} «{Name}» created")]
    private partial void LogCreated(string id, string name);

    /// <summary>Workspace was renamed.</summary>
    [LoggerMessage(EventId = 6911, EventName = "App.WorkspaceRenamed", Level = LogLevel.Information, Message = "Workspace {Id} renamed to «{Name}»")]
    private partial void LogRenamed(string id, string name);

    /// <summary>Workspace was deleted.</summary>
    [LoggerMessage(EventId = 6912, EventName = "App.WorkspaceDeleted", Level = LogLevel.Information, Message = "Workspace {Id} deleted")]
    private partial void LogDeleted(string id);
}

/// <summary>One row of a workspace list / active-workspace query.</summary>
public sealed record WorkspaceInfo(string Id, string Name);
