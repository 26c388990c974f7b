using Graft.Core.Git;
using Graft.Core.Text;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;
using System.Text;

namespace Graft.Modules.Agents;

/// <summary>
/// Creates and removes agent sessions. A session is a git worktree on a fresh branch
/// of our own (<c>agent/&lt;name&gt;</c>) at
/// <c>&lt;DataDirectory&gt;/worktrees/&lt;RepositoryFolder&gt;/&lt;name&gt;</c>, recorded in the session store.
/// </summary>
public sealed partial class AgentWorkspace
{
    /// <summary>
    /// Branch prefix marking worktrees owned by the agent module.
    /// </summary>
    public const string BranchPrefix = "agent/";

    /// <summary>How many differently named candidates to try before giving up.</summary>
    private const int NameAttempts = 50;

    /// <summary>
    /// Windows installers and antivirus briefly keep just-written files open, so removal is
    /// retried before a worktree counts as stuck: a short wait rescues most spurious failures.
    /// </summary>
    private const int RemoveAttempts = 8;

    /// <summary>Pause between removal attempts.</summary>
    private static readonly TimeSpan _removeRetryDelay = TimeSpan.FromMilliseconds(400);

    private readonly GitWorktreeOperations _worktrees;

    private readonly AgentSessionStore _store;

    private readonly string _worktreesRoot;

    private readonly ILogger<AgentWorkspace> _logger;

    // serializes the store's read-modify-write—sessions may be opened and closed from parallel tasks.
    private readonly System.Threading.Lock _gate = new();

    /// <param name="dataDirectory">
    /// The host's per-user data directory - worktrees live in its <c>worktrees</c> subfolder.
    /// </param>
    public AgentWorkspace(GitWorktreeOperations worktrees, AgentSessionStore store, string dataDirectory, ILogger<AgentWorkspace> logger)
    {
        ArgumentNullException.ThrowIfNull(worktrees);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentException.ThrowIfNullOrEmpty(dataDirectory);
        ArgumentNullException.ThrowIfNull(logger);

        _worktrees = worktrees;
        _store = store;

        // a child of the data directory, not of any clone
        _worktreesRoot = Path.Combine(dataDirectory, "worktrees");

        _logger = logger;
    }

    /// <summary>Paths compare per platform: Windows is case-insensitive, Unix case-sensitive.</summary>
    private static StringComparison PathComparison
        => OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>Sessions of one clone, oldest first so the panel's list is stable.</summary>
    public IReadOnlyList<AgentSession> SessionsOf(string repositoryPath)
    {
        ArgumentException.ThrowIfNullOrEmpty(repositoryPath);

        return _store.Load()
                     .Where(s => string.Equals(s.RepositoryPath, repositoryPath, PathComparison))
                     .OrderBy(s => s.Created)
                     .ToArray();
    }

    /// <summary>
    /// Creates a session: adds a worktree on a fresh <c>agent/&lt;name&gt;</c> branch and stores it.
    /// Names are free among the stored sessions - a removed name is reused - and collisions
    /// with folders left on disk or refused git calls move to the next candidate. Failure
    /// messages are ready for the user: git's own for a refused call, "no free name" otherwise.
    /// </summary>
    public async Task<(AgentSession? Session, string? Message)> CreateAsync(
        string repositoryPath,
        AgentProfile profile,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(repositoryPath);
        ArgumentNullException.ThrowIfNull(profile);

        var folder = Path.Combine(_worktreesRoot, RepositoryFolder(repositoryPath));

        // Names are compared without case, so "a-1" and "A-1" count as one, and names are taken
        // across all stored sessions of every clone, not just this one.
        var taken = _store.Load().Select(s => s.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        GitOperationResult? failure = null;
        // Candidates run from profile-1 to profile-50; each git refusal also moves on, and only
        // the last refusal's message reaches the caller.
        for (var number = 1; number <= NameAttempts; number++)
        {
            var name = $"{profile.Id}-{number}";
            var path = Path.Combine(folder, name);

            // a taken name, or a folder that stayed after a git remove that could not delete it
            // (Windows installers and scanners keep files open), moves to the next candidate
            if (taken.Contains(name) || Directory.Exists(path))
            {
                continue;
            }

            var branch = $"{BranchPrefix}{name}";
            var added = await _worktrees
                .AddAsync(repositoryPath, GitWorktreeAddRequest.NewBranch(path, branch), cancellationToken)
                .ConfigureAwait(false);

            if (added.Succeeded)
            {
                // The id is a 32-character hex Guid, so it stays unique even when a removed name
                // is reused later.
                var session = new AgentSession(Guid.NewGuid().ToString("N"), name, profile.Id, repositoryPath, path, branch, DateTimeOffset.UtcNow);

                // The store is read again under the lock rather than reusing the earlier load, so
                // a session saved by a parallel call in the meantime is kept.
                using (_gate.EnterScope())
                {
                    _store.Save([.. _store.Load(), session]);
                }

                LogCreated(name, branch);
                return (session, null);
            }

            failure = added;
        }

        // With no failure recorded, every candidate was taken or had a folder left on disk.
        LogCreateFailed(repositoryPath, failure?.Status.ToString() ?? "no free name");

        return (null, failure?.Message ?? Texts.Get("Agents.NoFreeName"));
    }

    /// <summary>
    /// Removes a session: its worktree (unless already gone) and its store entry.
    /// <paramref name="force"/> is passed on to git's worktree removal.
    /// </summary>
    public async Task<GitOperationResult> RemoveAsync(AgentSession session, bool force, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);

        if (Directory.Exists(session.WorktreePath))
        {
            var removed = await _worktrees.RemoveAsync(session.RepositoryPath, session.WorktreePath, force, cancellationToken).ConfigureAwait(false);

            // a process still holding files in the worktree fails the remove: installers and
            // scanners tend to let go within the delay, so it is retried up to RemoveAttempts times
            for (var attempt = 0; attempt < RemoveAttempts && removed.Status is GitOperationStatus.Failed; attempt++)
            {
                await Task.Delay(_removeRetryDelay, cancellationToken).ConfigureAwait(false);
                removed = await _worktrees.RemoveAsync(session.RepositoryPath, session.WorktreePath, force, cancellationToken).ConfigureAwait(false);
            }

            // A folder git no longer lists as a work tree is deleted directly, and the store entry
            // is then dropped as for a successful removal.
            if (removed.Status == GitOperationStatus.NotFound)
            {
                // delete the leftover folder directly, within the worktrees root only
                if (!await DeleteLeftoverAsync(session.WorktreePath, cancellationToken).ConfigureAwait(false))
                {
                    return new GitOperationResult(GitOperationStatus.Failed, Texts.Get("Agents.FolderInUse"));
                }
            }
            else if (!removed.Succeeded)
            {
                return removed;
            }
        }
        else
        {
            // folder already gone (deleted outside the app) - just make git forget it
            await _worktrees.PruneAsync(session.RepositoryPath, cancellationToken).ConfigureAwait(false);
        }

        using (_gate.EnterScope())
        {
            // Filtering by Id removes only this session even if another one shares its name.
            _store.Save([.. _store.Load().Where(s => s.Id != session.Id)]);
        }

        LogRemoved(session.Name);
        return GitOperationResult.Success;
    }

    private async Task<bool> DeleteLeftoverAsync(string path, CancellationToken cancellationToken)
    {
        // belt and braces: the path came from the store, but refuse anything outside the worktrees root
        var relative = Path.GetRelativePath(_worktreesRoot, Path.GetFullPath(path));
        if (relative == "." || relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative))
        {
            return false;
        }

        // locks may outlive removal by a moment: clear read-only attributes, then retry the delete
        for (var attempt = 0; attempt <= RemoveAttempts; attempt++)
        {
            try
            {
                foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
                {
                    // Directory.Delete fails on read-only files, which git object files often are.
                    File.SetAttributes(file, FileAttributes.Normal);
                }

                Directory.Delete(path, recursive: true);
                return true;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                await Task.Delay(_removeRetryDelay, cancellationToken).ConfigureAwait(false);
            }
        }

        // Someone else may have removed the folder between tries, which still counts as done.
        return !Directory.Exists(path);
    }

    /// <summary>
    /// Folder for a clone's worktrees: a filesystem-safe slug of its name plus a short hash of
    /// the normalized path, so two clones with one name get separate folders.
    /// </summary>
    private static string RepositoryFolder(string repositoryPath)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(repositoryPath));
        // Upper-casing only on Windows keeps the hash equal for paths that differ only in case
        // there, matching PathComparison.
        var normalized = OperatingSystem.IsWindows() ? full.ToUpperInvariant() : full;
        // This takes the first 4 bytes of SHA-256, which gives 8 lowercase hex characters, for
        // example "myrepo-1a2b3c4d".
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)), 0, 4).ToLowerInvariant();
        // A drive root such as "C:\" has an empty file name, which the "repository" fallback below
        // covers.
        var slug = new string(Path.GetFileName(full).Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_' ? c : '_').ToArray());
        return (slug.Length == 0 ? "repository" : slug) + "-" + hash;
    }

    [LoggerMessage(EventId = 9110, Level = LogLevel.Information, EventName = "Agents.SessionCreated", Message = "Agent session {Name} created on branch {Branch}")]
    private partial void LogCreated(string name, string branch);

    [LoggerMessage(EventId = 9111, Level = LogLevel.Warning, EventName = "Agents.SessionCreateFailed", Message = "Agent session for {RepositoryPath} could not be created: {Reason}")]
    private partial void LogCreateFailed(string repositoryPath, string reason);

    [LoggerMessage(EventId = 9112, Level = LogLevel.Information, EventName = "Agents.SessionRemoved", Message = "Agent session {Name} removed")]
    private partial void LogRemoved(string name);
}
