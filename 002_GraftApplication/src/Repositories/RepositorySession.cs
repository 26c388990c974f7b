/*
 * Wraps one repository so the programs can query and change it, with every call running against
 * its work-tree root. Most git work is passed to worker objects that are built fresh for each call
 * and share one process runner and logger factory. A few pieces live for the whole session and are
 * created in the constructor: the remote list, the cat-file session, the asset diff service and
 * its prefetcher, and the diff, history, reflog and head readers. For structured paths, diffs go
 * to the asset service and all others go to git's text diff. Conflicts are read from the index's
 * unmerged entries, merged structurally, written to disk and then staged. The watcher starts only
 * when StartWatching is called, and DisposeAsync tears everything down in a fixed order.
 */
using Graft.Application.Assets;
using Graft.Core.Cache;
using Graft.Core.Formats;
using Graft.Core.Git;
using Graft.Core.Git.Bisect;
using Graft.Core.Git.Rebase;
using Graft.Core.Git.Staging;
using Graft.Core.Git.Status;
using Graft.Core.Git.Submodules;
using Graft.Core.Merge;
using Microsoft.Extensions.Logging;

namespace Graft.Application.Repositories;

/// <summary>
/// One open repository: what the programs ask of it, each answered by the Core.Git class that
/// does that work. Owns the per-repository helpers (locks, LFS, the watcher, the asset diff
/// service with its cat-file session and model cache, the prefetcher) and disposes them.
/// </summary>
public sealed partial class RepositorySession : IAsyncDisposable
{
    /// <summary>
    /// Every git command of the session goes through this runner, including the ones issued by each
    /// per-call worker.
    /// </summary>
    private readonly GitProcessRunner _runner;
    private readonly ILoggerFactory _loggerFactory;
    private readonly FormatRegistry _formats;
    /// <summary>
    /// Shared by the branch, lock and history calls. It is invalidated whenever the watcher reports
    /// a change.
    /// </summary>
    private readonly GitRemoteList _remotes;
    /// <summary>
    /// The one cat-file session for this repository. It is handed to the asset service and also
    /// read directly by ReadFileAtAsync, so it must outlive both and is disposed last.
    /// </summary>
    private readonly CatFileSession _catFile;
    private readonly AssetDiffService _assets;
    private readonly AssetPrefetcher _prefetcher;
    private readonly GitDiffReader _diff;
    private readonly GitHistoryReader _history;
    private readonly GitReflogReader _reflog;
    private readonly GitHeadOperations _head;
    /// <summary>
    /// Stays null until StartWatching runs. It is the only field set after construction.
    /// </summary>
    private RepositoryWatcher? _watcher;

    public RepositorySession(RepositoryLocation location, GitProcessRunner runner, ILoggerFactory loggerFactory, FormatRegistry formats)
    {
        ArgumentNullException.ThrowIfNull(location);
        ArgumentNullException.ThrowIfNull(runner);
        ArgumentNullException.ThrowIfNull(loggerFactory);
        ArgumentNullException.ThrowIfNull(formats);
        // Root is computed from Location, so this assignment has to come before any line below
        // that uses Root.
        Location = location;
        _runner = runner;
        _loggerFactory = loggerFactory;
        _formats = formats;
        // From here on, each helper is tied to this repository's work-tree root.
        _remotes = new GitRemoteList(runner, Root);
        _catFile = new CatFileSession(runner, Root, loggerFactory.CreateLogger<CatFileSession>());
        // The asset service takes the shared cat-file session, an LFS object store for the same
        // location, the format registry and a model cache that only this service holds.
        _assets = new AssetDiffService(location, _catFile, new LfsObjectStore(location), formats,
            loggerFactory.CreateLogger<AssetDiffService>(),
            new ModelCache(1 << 28, loggerFactory.CreateLogger<ModelCache>(), 2));
        // The prefetcher wraps the same asset service that the diff methods use.
        _prefetcher = new AssetPrefetcher(_assets, Root, loggerFactory.CreateLogger<AssetPrefetcher>());
        _diff = new GitDiffReader(runner, loggerFactory.CreateLogger<GitDiffReader>());
        _history = new GitHistoryReader(runner, loggerFactory.CreateLogger<GitHistoryReader>());
        _reflog = new GitReflogReader(runner, loggerFactory.CreateLogger<GitReflogReader>());
        _head = new GitHeadOperations(runner, loggerFactory.CreateLogger<GitHeadOperations>());
        // The lock client is given the shared remote list, so lock calls use the same cached
        // remotes as branch and history calls.
        Locks = new LockService(Root, new GitLfsLockClient(runner, loggerFactory.CreateLogger<GitLfsLockClient>(), _remotes),
            new GitAttributeReader(runner), loggerFactory.CreateLogger<LockService>());
        Lfs = new GitLfsMaintenance(runner);
    }

    /// <summary>Something in the repository changed on disk (raised once <see cref="StartWatching"/> ran).</summary>
    public event EventHandler<RepositoryChangedEventArgs>? Changed;

    /// <summary>
    /// Fixed at construction; Root and every call's working directory come from it.
    /// </summary>
    public RepositoryLocation Location { get; }

    /// <summary>The repository's LFS locks.</summary>
    public LockService Locks { get; }

    /// <summary>Git LFS upkeep: version, files, pull and prune.</summary>
    public GitLfsMaintenance Lfs { get; }

    private string Root => Location.WorkTreeRoot;

    /// <summary>
    /// Each call creates a logger whose category is the requesting type. This lets a per-call
    /// worker log under its own name.
    /// </summary>
    private ILogger<T> Log<T>() => _loggerFactory.CreateLogger<T>();

    /// <summary>Whether a path's extension names a structured format.</summary>
    public bool IsStructured(string path) => _assets.IsStructured(path);

    /// <summary>Starts watching the repository; changes are raised as <see cref="Changed"/>.</summary>
    public void StartWatching()
    {
        // A second call returns early, so only one watcher and one subscription ever exist and
        // Changed is never raised twice for the same change.
        if (_watcher is not null)
        {
            return;
        }

        _watcher = new RepositoryWatcher(Location, Log<RepositoryWatcher>(), _runner);
        // The handler is attached before Start, so the first change the watcher reports already
        // reaches it.
        _watcher.Changed += (_, e) =>
        {
            // The remote list is invalidated before Changed is raised, so any handler that reads
            // remotes does so after the invalidation.
            _remotes.Invalidate();
            Changed?.Invoke(this, e);
        };
        _watcher.Start();
    }

    /// <summary>Parses the changed assets of a status in the background, so their diffs open at once.</summary>
    public void PrefetchAssets(IReadOnlyList<StatusEntry> entries) => _prefetcher.Prefetch(entries);

    /// <summary>
    /// Shares the session's remote list with the branch worker.
    /// </summary>
    public Task<string?> ReadMainRemoteUrlAsync(CancellationToken cancellationToken = default) =>
        Branches().ReadMainRemoteUrlAsync(Root, cancellationToken, _remotes);

    // ---- status, branches, commit ----

    public Task<StatusSnapshot> ReadStatusAsync(CancellationToken cancellationToken = default) =>
        new GitStatusReader(_runner, Log<GitStatusReader>()).ReadAsync(Root, cancellationToken);

    /// <summary>
    /// Each call builds a new reader and returns a fresh snapshot. Nothing is cached between calls.
    /// </summary>
    public Task<GitBranchSnapshot> ReadBranchesAsync(CancellationToken cancellationToken = default) =>
        new GitBranchReader(_runner, Log<GitBranchReader>()).ReadAsync(Root, cancellationToken);

    /// <summary>
    /// The amend flag comes after the cancellation token; by default the call makes a new commit.
    /// </summary>
    public Task<GitCommitResult> CommitAsync(string message, CancellationToken cancellationToken = default, bool amend = false) =>
        Index().CommitAsync(Root, message, cancellationToken, amend);

    /// <summary>
    /// Uses the overload without a start point; the one below takes an explicit, nullable start
    /// point.
    /// </summary>
    public Task<GitOperationResult> CreateBranchAsync(string name, CancellationToken cancellationToken = default) =>
        Branches().CreateAsync(Root, name, cancellationToken);

    public Task<GitOperationResult> CreateBranchAsync(string name, string? startPoint, CancellationToken cancellationToken = default) =>
        Branches().CreateAsync(Root, name, startPoint, cancellationToken);

    /// <summary>Switches to a local branch, or checks out a remote one.</summary>
    public Task<GitOperationResult> SwitchBranchAsync(GitBranchInfo branch, CancellationToken cancellationToken = default) =>
        branch.IsRemote
            ? Branches().SwitchToRemoteAsync(Root, branch.Name, cancellationToken)
            : Branches().SwitchAsync(Root, branch.Name, cancellationToken);

    /// <summary>
    /// Fetch is also the first step of PullMergeAsync, which merges only if this succeeds.
    /// </summary>
    public Task<GitOperationResult> FetchAsync(CancellationToken cancellationToken = default) =>
        Branches().FetchAsync(Root, cancellationToken);

    public Task<GitOperationResult> PullAsync(CancellationToken cancellationToken = default) =>
        Branches().PullAsync(Root, cancellationToken);

    public Task<GitOperationResult> PushAsync(CancellationToken cancellationToken = default) =>
        Branches().PushAsync(Root, cancellationToken);

    // ---- diffs ----

    /// <summary>The diff of a changed file in the working tree: an asset's structure, or git's text diff.</summary>
    public async Task<FileDiffView> ReadFileDiffAsync(StatusEntry entry, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // An unmerged asset skips the structural diff and drops to git's text diff below, where it
        // is marked as a conflict. For a renamed entry, the old side is read at OriginalPath and
        // the new side at Path.
        if (IsStructured(entry.Path) && entry.Kind != StatusEntryKind.Unmerged)
        {
            return AssetView(await _assets.DiffWorkingCopyAsync(entry.OriginalPath ?? entry.Path, entry.Path, cancellationToken)
                .ConfigureAwait(false));
        }

        // The text diff is read for the entry's current path only.
        var view = FileDiffView.FromText(await _diff.ReadAsync(Root, entry.Path, cancellationToken).ConfigureAwait(false));
        // Only the view's kind changes for a conflicted entry; its text and lines stay as git
        // produced them.
        return entry.Kind == StatusEntryKind.Unmerged ? view with { Kind = FileDiffViewKind.Conflict } : view;
    }

    /// <summary>A file's diff between two revisions; no second revision means the working tree.</summary>
    public async Task<FileDiffView> ReadRevisionsFileDiffAsync(string from, string? to, string path, CancellationToken cancellationToken = default)
    {
        // Structured paths never reach the git command below; a null `to` picks the working-copy
        // diff, otherwise the revision-to-revision diff.
        if (IsStructured(path))
        {
            return AssetView(to is null
                ? await _assets.DiffWorkingCopyAsync(from, path, path, cancellationToken).ConfigureAwait(false)
                : await _assets.DiffRevisionsAsync(from, path, to, path, cancellationToken).ConfigureAwait(false));
        }

        // No colour codes and no configured external diff tool, so the output is plain text the
        // parser can read. For example, from HEAD~1 with no `to` and path a.txt, this runs: diff
        // --no-color --no-ext-diff --binary HEAD~1 -- a.txt, which compares against the working
        // tree.
        var arguments = new List<string> { "diff", "--no-color", "--no-ext-diff", "--binary", from };
        if (to is not null)
        {
            arguments.Add(to);
        }

        // The "--" keeps git from reading the path as a revision.
        arguments.AddRange(["--", path]);
        var result = await _runner.RunAsync(new GitCommand { Arguments = arguments, WorkingDirectory = Root }, cancellationToken)
            .ConfigureAwait(false);
        // On failure, the view carries git's trimmed error text and no lines.
        return result.Succeeded
            ? FileDiffView.FromText(GitDiffParser.Parse(result.StandardOutput.Span))
            : new FileDiffView(FileDiffViewKind.Failed, result.StandardError.Trim(), []);
    }

    /// <summary>A commit by any revision git can resolve; null when it names none.</summary>
    public async Task<GitCommitInfo?> ReadCommitAsync(string revision, CancellationToken cancellationToken = default)
    {
        // If the revision names no commit, the method returns null here and history is not read.
        var hash = await new GitRevisionResolver(_runner).ResolveCommitAsync(Root, revision, cancellationToken).ConfigureAwait(false);
        if (hash is null)
        {
            return null;
        }

        // A one-commit page starting at the resolved hash, so its first commit is the one asked
        // for.
        var page = await _history.ReadPageAsync(Root, hash, 0, 1, cancellationToken).ConfigureAwait(false);
        return page.Commits.FirstOrDefault();
    }

    /// <summary>
    /// A root commit has no parents, so its base passed to the reader is null.
    /// </summary>
    public Task<IReadOnlyList<GitCommitFile>> ReadCommitFilesAsync(GitCommitInfo commit, CancellationToken cancellationToken = default) =>
        new GitCommitFileReader(_runner, Log<GitCommitFileReader>())
            .ReadAsync(Root, commit.Hash, commit.Parents.FirstOrDefault(), cancellationToken);

    /// <summary>One file's change in a commit, against the commit's first parent.</summary>
    public Task<FileDiffView> ReadCommitFileDiffAsync(GitCommitInfo commit, GitCommitFile file, CancellationToken cancellationToken = default) =>
        ReadChangeAsync(commit.Parents.FirstOrDefault(), commit.Hash, file, cancellationToken);

    /// <summary>
    /// Shared by commit and stash diffs. A null parent means there is no older revision to compare
    /// against.
    /// </summary>
    private async Task<FileDiffView> ReadChangeAsync(string? parent, string commit, GitCommitFile file, CancellationToken cancellationToken)
    {
        if (IsStructured(file.Path))
        {
            // An added file has no old side.
            string? oldRevision = file.Kind == GitChangeKind.Added ? null : parent;
            // For a rename, the old side is read at OldPath and the new side at Path.
            return AssetView(await _assets.DiffRevisionsAsync(oldRevision, file.OldPath ?? file.Path, commit, file.Path, cancellationToken)
                .ConfigureAwait(false));
        }

        // The text diff reader gets both paths so it can follow a rename.
        return FileDiffView.FromText(await _diff.ReadCommitAsync(Root, commit, parent, file.Path, file.OldPath, cancellationToken)
            .ConfigureAwait(false));
    }

    /// <summary>
    /// Asset views carry no text lines; the summary text and the full asset result take their
    /// place.
    /// </summary>
    private static FileDiffView AssetView(AssetDiffResult result) =>
        new(FileDiffViewKind.Asset, AssetDiffSummary.Describe(result), [], result);

    // ---- conflicts and the structural merge ----

    /// <summary>The conflicted files, from the index's unmerged entries (stages 1, 2 and 3).</summary>
    public async Task<IReadOnlyList<GitConflictEntry>> ReadConflictsAsync(CancellationToken cancellationToken = default)
    {
        // With -z, records are separated by NUL and paths are not quoted, so any path comes back
        // exactly as stored.
        var result = await _runner.RunAsync(new GitCommand
        {
            Arguments = ["ls-files", "--unmerged", "-z"],
            WorkingDirectory = Root,
        }, cancellationToken).ConfigureAwait(false);
        if (!result.Succeeded)
        {
            throw new GitCommandFailedException(result.StandardError.Trim(), result);
        }

        // Each conflicted path maps to three slots, indexed by stage minus one: base, ours,
        // theirs.
        var stages = new Dictionary<string, GitConflictStage?[]>(StringComparer.Ordinal);
        // Keeps paths in the order git listed them, because the result is built from this list and
        // not from the dictionary.
        var order = new List<string>();
        foreach (var record in result.StandardOutputText.Split('\0', StringSplitOptions.RemoveEmptyEntries))
        {
            // "<mode> <oid> <stage>\t<path>"
            int tab = record.IndexOf('\t');
            // The fields are split only up to the tab, so the path after the tab keeps any spaces.
            // For example, "100644 abc 2\tdir/a b.txt" gives mode 100644, object abc, stage 2 and
            // path "dir/a b.txt".
            var fields = record[..tab].Split(' ');
            string path = record[(tab + 1)..];
            if (!stages.TryGetValue(path, out var sides))
            {
                stages[path] = sides = new GitConflictStage?[3];
                order.Add(path);
            }

            // Stage 1 goes to slot 0, 2 to slot 1 and 3 to slot 2. A stage git doesn't list leaves
            // its slot null, so a file added on both sides has no base.
            sides[int.Parse(fields[2], System.Globalization.CultureInfo.InvariantCulture) - 1] = new GitConflictStage(fields[1], fields[0]);
        }

        // One entry per path, carrying the base, ours and theirs stages in that order, any of them
        // possibly null.
        return [.. order.Select(p => new GitConflictEntry(p, stages[p][0], stages[p][1], stages[p][2]))];
    }

    /// <summary>The structural merge of a conflicted asset with the chosen sides; null when the path is not conflicted.</summary>
    public async Task<AssetMergeResult?> MergeConflictAsync(string path, IReadOnlyDictionary<string, MergeSide>? choices = null,
        CancellationToken cancellationToken = default)
    {
        // The conflict list is re-read from the index on every call, so a path resolved in the
        // meantime yields null.
        var entry = await FindConflictAsync(path, cancellationToken).ConfigureAwait(false);
        // ":1", ":2" and ":3" name git's index stages for base, ours and theirs. Base and ours are
        // passed only when their stage exists, and a null choice map becomes an empty one.
        return entry is null
            ? null
            : await _assets.MergeRevisionsAsync(entry.Base is null ? null : ":1", entry.Ours is null ? null : ":2", ":3", entry.Path,
                choices ?? new Dictionary<string, MergeSide>(), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Writes the structural merge of a conflicted asset to the working tree and stages it.</summary>
    public async Task<MergeWriteResult> SaveConflictMergeAsync(string path, IReadOnlyDictionary<string, MergeSide> choices,
        CancellationToken cancellationToken = default)
    {
        var entry = await FindConflictAsync(path, cancellationToken).ConfigureAwait(false);
        if (entry is null)
        {
            // A path that is not conflicted is refused with a localized message naming it, and
            // nothing is written.
            return MergeWriteResult.Refused(Core.Text.Texts.Format("App.RepositorySession.1", path));
        }

        // The merged bytes are built from the index stages, not from the working-tree file.
        var written = await _assets.BuildMergedFileAsync(entry.Base is null ? null : ":1", ":2", ":3", entry.Path, choices, cancellationToken)
            .ConfigureAwait(false);
        // A result that was not written is returned as it is, leaving both the disk and the index
        // untouched.
        if (!written.IsWritten)
        {
            return written;
        }

        // The merged content replaces the working-tree file before staging. Staging it is what
        // moves the path out of the index's unmerged entries.
        await File.WriteAllBytesAsync(Path.Combine(Root, entry.Path), written.Content!, cancellationToken).ConfigureAwait(false);
        var staged = await Index().StageAsync(Root, [entry.Path], cancellationToken).ConfigureAwait(false);
        // If staging fails, the file stays written to disk and the caller gets git's error text as
        // a refusal.
        return staged.Succeeded ? written : MergeWriteResult.Refused(staged.StandardError.Trim());
    }

    /// <summary>
    /// Index paths always use forward slashes, so a Windows-style path is normalised before the
    /// exact, case-sensitive match.
    /// </summary>
    private async Task<GitConflictEntry?> FindConflictAsync(string path, CancellationToken cancellationToken) =>
        (await ReadConflictsAsync(cancellationToken).ConfigureAwait(false))
            .FirstOrDefault(c => string.Equals(c.Path, path.Replace('\\', '/'), StringComparison.Ordinal));

    // ---- partial staging ----

    public Task<GitPatchSourceResult> ReadPatchSourceAsync(string path, bool staged, CancellationToken cancellationToken = default) =>
        Stager().ReadSourceAsync(Root, path, staged, cancellationToken);

    /// <summary>
    /// The selections are applied to the patch source that ReadPatchSourceAsync returned for the
    /// same path.
    /// </summary>
    public Task<GitOperationResult> StageSelectionAsync(GitPatchSource source, IReadOnlyList<GitPatchSelection> selections,
        CancellationToken cancellationToken = default) =>
        Stager().StageAsync(Root, source, selections, cancellationToken);

    /// <summary>
    /// Same inputs as staging, applied in reverse against the index.
    /// </summary>
    public Task<GitOperationResult> UnstageSelectionAsync(GitPatchSource source, IReadOnlyList<GitPatchSelection> selections,
        CancellationToken cancellationToken = default) =>
        Stager().UnstageAsync(Root, source, selections, cancellationToken);

    /// <summary>Discards the chosen lines from the working tree; nothing happens until it is confirmed.</summary>
    public Task<GitOperationResult> DiscardSelectionAsync(GitPatchSource source, IReadOnlyList<GitPatchSelection> selections,
        bool confirmed, CancellationToken cancellationToken = default) =>
        confirmed
            ? Stager().DiscardAsync(Root, source, selections, cancellationToken)
            : Task.FromResult(new GitOperationResult(GitOperationStatus.NotAllowed));

    // ---- stash ----

    public Task<IReadOnlyList<GitStashEntry>> ListStashesAsync(CancellationToken cancellationToken = default) =>
        StashReader().ListAsync(Root, cancellationToken);

    /// <summary>
    /// Without paths, the whole change set is stashed; untracked files are left out unless asked
    /// for.
    /// </summary>
    public Task<GitOperationResult> PushStashAsync(string message, IReadOnlyList<string>? paths = null, bool includeUntracked = false,
        CancellationToken cancellationToken = default) =>
        Stash().PushAsync(Root, message, paths, includeUntracked, cancellationToken);

    /// <summary>
    /// Stashes are addressed by their position in the stash list.
    /// </summary>
    public Task<GitApplyResult> ApplyStashAsync(GitStashEntry entry, CancellationToken cancellationToken = default) =>
        Stash().ApplyAsync(Root, entry.Index, cancellationToken);

    /// <summary>
    /// Like apply, but by the same index the entry was listed under.
    /// </summary>
    public Task<GitApplyResult> PopStashAsync(GitStashEntry entry, CancellationToken cancellationToken = default) =>
        Stash().PopAsync(Root, entry.Index, cancellationToken);

    /// <summary>
    /// Both the entry's index and its hash are passed to the drop.
    /// </summary>
    public Task<GitOperationResult> DropStashAsync(GitStashEntry entry, bool force, CancellationToken cancellationToken = default) =>
        Stash().DropAsync(Root, entry.Index, entry.Hash, force, cancellationToken);

    public Task<IReadOnlyList<GitStashFile>> ReadStashFilesAsync(GitStashEntry entry, CancellationToken cancellationToken = default) =>
        StashReader().ReadFilesAsync(Root, entry.Hash, cancellationToken);

    /// <summary>
    /// One file's change in a stash: a tracked file against the stash's base, an untracked one
    /// (kept in the stash's third parent) as added.
    /// </summary>
    public Task<FileDiffView> ReadStashFileDiffAsync(GitStashEntry entry, GitStashFile file, CancellationToken cancellationToken = default) =>
        file.IsUntracked
            ? ReadChangeAsync(null, entry.Hash + "^3", file.File with { Kind = GitChangeKind.Added }, cancellationToken)
            : ReadChangeAsync(entry.BaseHash ?? entry.Hash + "^1", entry.Hash, file.File, cancellationToken);

    // ---- tags ----

    public Task<IReadOnlyList<GitTagInfo>> ListTagsAsync(CancellationToken cancellationToken = default) =>
        new GitTagReader(_runner, Log<GitTagReader>()).ListAsync(Root, cancellationToken);

    /// <summary>
    /// Revision and message are optional and passed through unchanged.
    /// </summary>
    public Task<GitOperationResult> CreateTagAsync(string name, string? revision = null, string? message = null,
        CancellationToken cancellationToken = default) =>
        Tags().CreateAsync(Root, name, revision, message, cancellationToken);

    /// <summary>
    /// The confirmation flag is passed on to the tag worker.
    /// </summary>
    public Task<GitOperationResult> DeleteTagAsync(string name, bool confirmed, CancellationToken cancellationToken = default) =>
        Tags().DeleteAsync(Root, name, confirmed, cancellationToken);

    public Task<GitOperationResult> PushTagAsync(string name, string? remote = null, CancellationToken cancellationToken = default) =>
        Tags().PushAsync(Root, name, remote, cancellationToken);

    public Task<GitOperationResult> PushAllTagsAsync(string? remote = null, CancellationToken cancellationToken = default) =>
        Tags().PushAllAsync(Root, remote, cancellationToken);

    // ---- cherry-pick, revert, undo, reflog, blame, history ----

    public Task<GitApplyResult> ReplayCommitAsync(GitReplayKind kind, string revision, int? mainline = null,
        CancellationToken cancellationToken = default) =>
        Replay().StartAsync(Root, kind, revision, mainline, cancellationToken);

    /// <summary>
    /// The kind picks which replay operation is continued.
    /// </summary>
    public Task<GitApplyResult> ContinueReplayAsync(GitReplayKind kind, CancellationToken cancellationToken = default) =>
        Replay().ContinueAsync(Root, kind, cancellationToken);

    public Task<GitApplyResult> AbortReplayAsync(GitReplayKind kind, CancellationToken cancellationToken = default) =>
        Replay().AbortAsync(Root, kind, cancellationToken);

    /// <summary>
    /// The result itself is nullable, unlike the other list reads here.
    /// </summary>
    public Task<IReadOnlyList<GitReflogEntry>?> ReadReflogAsync(string? branch, int skip, int limit,
        CancellationToken cancellationToken = default) =>
        _reflog.ReadAsync(Root, branch, skip, limit, cancellationToken);

    /// <summary>Undoes the last operation the reflog shows; without confirmation only its plan comes back.</summary>
    public Task<GitUndoResult> UndoLastOperationAsync(GitResetMode? mode, bool confirmed, CancellationToken cancellationToken = default) =>
        new GitUndoOperations(_runner, _reflog, _head, Log<GitUndoOperations>()).UndoAsync(Root, mode, confirmed, cancellationToken);

    /// <summary>
    /// A null revision is passed through to the blame reader.
    /// </summary>
    public Task<GitBlameResult> BlameAsync(string path, string? revision = null, CancellationToken cancellationToken = default) =>
        new GitBlameReader(_runner, Log<GitBlameReader>()).ReadAsync(Root, path, revision, cancellationToken);

    /// <summary>
    /// Uses the session's long-lived history reader, the same one that serves single commits and
    /// file history.
    /// </summary>
    public Task<GitHistoryPage> ReadHistoryPageAsync(IReadOnlyList<string>? include, GitHistoryFilter filter, int skip, int limit,
        CancellationToken cancellationToken = default) =>
        _history.ReadPageAsync(Root, include, filter, skip, limit, cancellationToken);

    // ---- rebase, bisect, submodules ----

    public Task<GitRebaseState> ReadRebaseStateAsync(CancellationToken cancellationToken = default) =>
        Rebase().ReadStateAsync(Root, cancellationToken);

    /// <summary>
    /// Lists the commits that a rebase onto this upstream would replay.
    /// </summary>
    public Task<GitRebaseListResult> ListRebaseCommitsAsync(string upstream, CancellationToken cancellationToken = default) =>
        Rebase().ListCommitsAsync(Root, upstream, cancellationToken);

    /// <summary>
    /// The plan and the autostash choice are passed through as given.
    /// </summary>
    public Task<GitRebaseResult> StartRebaseAsync(GitRebasePlan plan, bool autostash, CancellationToken cancellationToken = default) =>
        Rebase().StartAsync(Root, plan, autostash, cancellationToken);

    public Task<GitRebaseResult> ContinueRebaseAsync(CancellationToken cancellationToken = default) =>
        Rebase().ContinueAsync(Root, cancellationToken);

    public Task<GitRebaseResult> SkipRebaseAsync(CancellationToken cancellationToken = default) =>
        Rebase().SkipAsync(Root, cancellationToken);

    public Task<GitRebaseResult> AbortRebaseAsync(CancellationToken cancellationToken = default) =>
        Rebase().AbortAsync(Root, cancellationToken);

    public Task<GitBisectState> ReadBisectStateAsync(CancellationToken cancellationToken = default) =>
        Bisect().ReadStateAsync(Root, cancellationToken);

    /// <summary>
    /// One bad revision and any number of good ones start the search.
    /// </summary>
    public Task<GitBisectResult> StartBisectAsync(string bad, IReadOnlyList<string> good, CancellationToken cancellationToken = default) =>
        Bisect().StartAsync(Root, bad, good, cancellationToken);

    /// <summary>Marks a revision; none marks the one checked out.</summary>
    public Task<GitBisectResult> MarkBisectAsync(GitBisectMark mark, string? revision, CancellationToken cancellationToken = default) =>
        Bisect().MarkAsync(Root, mark, revision ?? "HEAD", cancellationToken);

    /// <summary>
    /// Ends the bisect session through the bisect worker.
    /// </summary>
    public Task<GitBisectResult> ResetBisectAsync(CancellationToken cancellationToken = default) =>
        Bisect().ResetAsync(Root, cancellationToken);

    public Task<GitSubmoduleListResult> ListSubmodulesAsync(bool recursive, CancellationToken cancellationToken = default) =>
        Submodules().ListAsync(Root, recursive, cancellationToken);

    /// <summary>
    /// Paths limit the update; init and recursive are passed through.
    /// </summary>
    public Task<GitOperationResult> UpdateSubmodulesAsync(bool init, bool recursive, IReadOnlyList<string> paths,
        CancellationToken cancellationToken = default) =>
        Submodules().UpdateAsync(Root, init, recursive, paths, cancellationToken);

    /// <summary>
    /// Same path and recursion rules as the update.
    /// </summary>
    public Task<GitOperationResult> SyncSubmodulesAsync(bool recursive, IReadOnlyList<string> paths,
        CancellationToken cancellationToken = default) =>
        Submodules().SyncAsync(Root, recursive, paths, cancellationToken);

    // ---- the workers, made per call: each holds no state of its own ----

    private GitBranchOperations Branches() => new(_runner, Log<GitBranchOperations>());

    /// <summary>
    /// The index writer is behind commit, staging, discard, conflict-side choice and staging a
    /// saved merge.
    /// </summary>
    private GitIndexWriter Index() => new(_runner, Log<GitIndexWriter>());

    private GitPartialStager Stager() => new(_runner, Log<GitPartialStager>());

    private GitStashOperations Stash() => new(_runner, Log<GitStashOperations>());

    private GitStashReader StashReader() => new(_runner, Log<GitStashReader>());

    private GitTagOperations Tags() => new(_runner, Log<GitTagOperations>());

    private GitReplayOperations Replay() => new(_runner, Log<GitReplayOperations>());

    private GitRebaseOperations Rebase() => new(_runner, Log<GitRebaseOperations>());

    private GitBisectOperations Bisect() => new(_runner, Log<GitBisectOperations>());

    private GitSubmoduleOperations Submodules() => new(_runner, Log<GitSubmoduleOperations>());

    /// <summary>
    /// The watcher goes first so no Changed events fire during teardown. The prefetcher goes before
    /// the cat-file session, since it works through the asset service that reads from that session.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _watcher?.Dispose();
        // LockService is disposed synchronously, between the watcher and the async disposals.
        Locks.Dispose();
        await _prefetcher.DisposeAsync().ConfigureAwait(false);
        await _catFile.DisposeAsync().ConfigureAwait(false);
    }
}
