using Graft.Core.Git;
using Graft.Core.Git.Status;

namespace Graft.Application.Repositories;

/// <summary>What the desktop program asks of a repository beyond the command line's needs.</summary>
public sealed partial class RepositorySession
{
    /// <summary>Fetches, then merges the current branch's upstream into it.</summary>
    public async Task<GitApplyResult> PullMergeAsync(CancellationToken cancellationToken = default)
    {
        var fetched = await FetchAsync(cancellationToken).ConfigureAwait(false);
        return fetched.Succeeded
            ? await MergeAsync("@{upstream}", cancellationToken).ConfigureAwait(false)
            : new GitApplyResult(GitApplyStatus.Failed, fetched.Message, fetched.Details);
    }

    /// <summary>Merges a branch into the checked-out one.</summary>
    public Task<GitApplyResult> MergeAsync(string branch, CancellationToken cancellationToken = default) =>
        Replay().MergeAsync(Root, branch, cancellationToken);

    public Task<GitOperationResult> CheckoutCommitAsync(string revision, CancellationToken cancellationToken = default) =>
        _head.CheckoutCommitAsync(Root, revision, cancellationToken);

    public Task<GitOperationResult> ResetAsync(string revision, GitResetMode mode, bool confirmed, CancellationToken cancellationToken = default) =>
        _head.ResetAsync(Root, revision, mode, confirmed, cancellationToken);

    /// <summary>
    /// A branch at a commit. With <paramref name="setUpstream"/> it is left without an upstream on
    /// purpose: the first push publishes it and sets its upstream (<see cref="PushAsync"/>).
    /// </summary>
    public Task<GitOperationResult> CreateBranchAtCommitAsync(string name, string revision, bool setUpstream = false,
        CancellationToken cancellationToken = default) =>
        _head.CreateBranchAtAsync(Root, name, revision, cancellationToken);

    /// <summary>Stashes every change, untracked files included, under a message.</summary>
    public Task<GitOperationResult> StashChangesAsync(string message, CancellationToken cancellationToken = default) =>
        Stash().PushAsync(Root, message, null, true, cancellationToken);

    public Task<GitOperationResult> AddWorktreeAsync(GitWorktreeAddRequest request, CancellationToken cancellationToken = default) =>
        Worktrees().AddAsync(Root, request, cancellationToken);

    public Task<IReadOnlyList<GitWorktreeInfo>> ListWorktreesAsync(CancellationToken cancellationToken = default) =>
        new GitWorktreeReader(_runner, Log<GitWorktreeReader>()).ReadAsync(Root, cancellationToken);

    /// <summary>How many files are changed in another worktree; null when its status can't be read.</summary>
    public async Task<int?> CountWorktreeChangesAsync(string worktreePath, CancellationToken cancellationToken = default)
    {
        try
        {
            var status = await new GitStatusReader(_runner, Log<GitStatusReader>()).ReadAsync(worktreePath, cancellationToken)
                .ConfigureAwait(false);
            return status.Entries.Length;
        }
        catch (Exception exception) when (exception is GitCommandFailedException or IOException or InvalidDataException)
        {
            return null;
        }
    }

    public Task<GitWriteResult> StageAsync(IReadOnlyList<string> paths, CancellationToken cancellationToken = default) =>
        Index().StageAsync(Root, paths, cancellationToken);

    public Task<GitWriteResult> UnstageAsync(IReadOnlyList<string> paths, CancellationToken cancellationToken = default) =>
        Index().UnstageAsync(Root, paths, cancellationToken);

    public Task<GitWriteResult> StageAllAsync(CancellationToken cancellationToken = default) =>
        Index().StageAllAsync(Root, cancellationToken);

    public Task<GitWriteResult> UnstageAllAsync(CancellationToken cancellationToken = default) =>
        Index().UnstageAllAsync(Root, cancellationToken);

    /// <summary>Restores tracked files and deletes untracked ones; nothing happens until it is confirmed.</summary>
    public Task<GitWriteResult> DiscardAsync(IReadOnlyList<string> tracked, IReadOnlyList<string> untracked, bool confirmed,
        CancellationToken cancellationToken = default) =>
        confirmed
            ? Index().DiscardAsync(Root, tracked, untracked, cancellationToken)
            : Task.FromResult(new GitWriteResult { Succeeded = false, ExitCode = -1 });

    /// <summary>Takes ours or theirs for a whole conflicted file, and stages it.</summary>
    public Task<GitWriteResult> TakeConflictSideAsync(string path, Core.Merge.MergeSide side, CancellationToken cancellationToken = default) =>
        Index().TakeSideAsync(Root, path, side != Core.Merge.MergeSide.Theirs, cancellationToken);

    /// <summary>A working-tree file as text; null when it is missing or binary.</summary>
    public async Task<string?> ReadWorkingTextAsync(string path, CancellationToken cancellationToken = default)
    {
        var full = System.IO.Path.Combine(Root, path);
        if (!File.Exists(full))
        {
            return null;
        }

        var bytes = await File.ReadAllBytesAsync(full, cancellationToken).ConfigureAwait(false);
        return Array.IndexOf(bytes, (byte)0) >= 0 ? null : System.Text.Encoding.UTF8.GetString(bytes);
    }

    /// <summary>A file's bytes at a revision, at most <paramref name="maxBytes"/>.</summary>
    public Task<CatFileResult> ReadFileAtAsync(string revision, string path, long maxBytes, CancellationToken cancellationToken = default) =>
        _catFile.ReadAsync($"{revision}:{path.Replace('\\', '/')}", maxBytes, cancellationToken);

    public Task<IReadOnlyList<string>> ListFilesAtAsync(string revision, CancellationToken cancellationToken = default) =>
        new GitTrackedFileLister(_runner, Log<GitTrackedFileLister>()).ListAtAsync(Root, revision, cancellationToken);

    public Task<IReadOnlyList<string>> ListTrackedFilesAsync(CancellationToken cancellationToken = default) =>
        new GitTrackedFileLister(_runner, Log<GitTrackedFileLister>()).ListAsync(Root, cancellationToken);

    /// <summary>The commits that touched a file, following its renames.</summary>
    public Task<GitHistoryPage> ReadFileHistoryPageAsync(string path, int skip, int limit, CancellationToken cancellationToken = default) =>
        _history.ReadPageAsync(Root, null, new GitHistoryFilter(Paths: [path], Follow: true), skip, limit, cancellationToken);

    public GitHistorySession OpenHistorySession(IReadOnlyList<string>? starts, GitHistoryFilter filter) =>
        _history.OpenSession(Root, starts, filter);

    /// <summary>The commits not yet on any remote.</summary>
    public Task<IReadOnlySet<string>> ReadUnpushedAsync(CancellationToken cancellationToken = default) =>
        _history.ReadUnpushedAsync(Root, cancellationToken, _remotes);

    public Task<GitIdentity> ReadIdentityAsync(CancellationToken cancellationToken = default) =>
        new GitIdentityConfig(_runner, Log<GitIdentityConfig>()).ReadAsync(Root, cancellationToken);

    /// <summary>Writes the repository's own user name and e-mail; nulls remove them.</summary>
    public Task<GitOperationResult> WriteIdentityAsync(string? name, string? email, CancellationToken cancellationToken = default) =>
        new GitIdentityConfig(_runner, Log<GitIdentityConfig>()).WriteAsync(Root, name, email, cancellationToken);

    public Task<GitLfsFetchFilter> ReadLfsFetchFilterAsync(CancellationToken cancellationToken = default) =>
        new GitLfsConfig(_runner, Log<GitLfsConfig>()).ReadAsync(Root, cancellationToken);

    public Task<GitOperationResult> WriteLfsFetchFilterAsync(GitLfsFetchFilter filter, CancellationToken cancellationToken = default) =>
        new GitLfsConfig(_runner, Log<GitLfsConfig>()).WriteAsync(Root, filter, cancellationToken);

    private GitWorktreeOperations Worktrees() => new(_runner, new GitWorktreeReader(_runner, Log<GitWorktreeReader>()),
        Log<GitWorktreeOperations>());
}
