/*
 * Drives RepositorySession end to end against a real temporary git repository. Each test gets a
 * fresh repository holding one commit of a.txt ("one\ntwo\nthree\n", subject "first") and a
 * session opened on it. The test then calls session methods and checks the results both through
 * the session's own return values and by asking git directly. Opening goes through
 * GitRepositoryOpenService and a GitRepositoryOpener. The session is built from the located
 * repository, the repository's runner, null loggers and an empty FormatRegistry. The last test
 * reuses these pieces to build a Workspace and checks that it refuses a folder outside git.
 */
using Graft.Application.Repositories;
using Graft.Application.Settings;
using Graft.Application.Workspaces;
using Graft.Core.Formats;
using Graft.Core.Git;
using Graft.Core.Git.Staging;
using Graft.Core.Git.Status;
using Graft.Core.Git.Tests;
using Microsoft.Extensions.Logging.Abstractions;

namespace Graft.Application.Tests;

/// <summary>
/// xUnit makes a new instance per test, so every test has its own repository; IAsyncLifetime lets
/// the session be opened asynchronously after construction.
/// </summary>
public sealed class RepositorySessionTests : IAsyncLifetime
{
    private readonly TempRepo _repo = new();
    /// <summary>
    /// Set in InitializeAsync; the null! only quiets nullability until then.
    /// </summary>
    private RepositorySession _session = null!;

    public async Task InitializeAsync()
    {
        // Later tests depend on this exact content: the stash test expects it back after a push,
        // and the partial-stage test expects the index to keep these lines.
        _repo.Commit("a.txt", "one\ntwo\nthree\n", "first");
        _session = await OpenAsync(_repo);
    }

    public async Task DisposeAsync()
    {
        // The session is disposed while its work tree still exists; the repository is deleted only
        // afterwards.
        await _session.DisposeAsync();
        _repo.Dispose();
    }

    /// <summary>
    /// Shared with other test classes. The ! on Location assumes that opening a real work tree
    /// always finds a repository.
    /// </summary>
    internal static async Task<RepositorySession> OpenAsync(TempRepo repo)
    {
        var opened = await new GitRepositoryOpenService(Opener(repo)).OpenAsync(repo.WorkTree, default);
        // The FormatRegistry is empty, so no format handlers are registered for these diffs.
        return new RepositorySession(opened.Location!, repo.Runner, NullLoggerFactory.Instance, new FormatRegistry([]));
    }

    private static GitRepositoryOpener Opener(TempRepo repo) => new(repo.Runner,
        new GitInstallationChecker(repo.Runner, NullLogger<GitInstallationChecker>.Instance), NullLogger<GitRepositoryOpener>.Instance);

    [Fact]
    public async Task StatusCommitAndAmend()
    {
        // Both changes stay unstaged: a.txt is modified and new.txt is untracked.
        _repo.Write("a.txt", "one\nTWO\nthree\n");
        _repo.Write("new.txt", "x");
        var status = await _session.ReadStatusAsync();
        Assert.Contains(status.Entries, e => e.Path == "a.txt" && e.Worktree == StatusChange.Modified);
        Assert.Contains(status.Entries, e => e.Path == "new.txt" && e.Kind == StatusEntryKind.Untracked);

        // Nothing is in the index yet, so the commit reports NothingToCommit; the untracked
        // new.txt is not picked up.
        Assert.Equal(GitCommitStatus.NothingToCommit, (await _session.CommitAsync("nothing")).Status);
        _repo.Git("add", "a.txt");
        Assert.Equal(GitCommitStatus.Committed, (await _session.CommitAsync("second")).Status);
        // Amending replaces "second" instead of adding a commit, so the count stays at 2 ("first"
        // plus the amended one).
        Assert.Equal(GitCommitStatus.Committed, (await _session.CommitAsync("second, amended", amend: true)).Status);
        Assert.Equal("second, amended", _repo.Git("log", "-1", "--format=%s").Trim());
        Assert.Equal("2", _repo.Git("rev-list", "--count", "HEAD").Trim());
    }

    [Fact]
    public async Task BranchCreateAndSwitch()
    {
        Assert.True((await _session.CreateBranchAsync("topic")).Succeeded);
        var topic = (await _session.ReadBranchesAsync()).Branches.Single(b => b.Name == "topic");

        Assert.True((await _session.SwitchBranchAsync(topic)).Succeeded);
        Assert.Equal("topic", (await _session.ReadBranchesAsync()).CurrentBranch);
        // Creating a branch whose name already exists fails rather than overwriting it.
        Assert.False((await _session.CreateBranchAsync("topic")).Succeeded);
    }

    [Fact]
    public async Task StashPushApplyDrop()
    {
        _repo.Write("a.txt", "changed\n");
        // Pushing the stash puts the committed content back into the work tree.
        Assert.True((await _session.PushStashAsync("wip")).Succeeded);
        Assert.Equal("one\ntwo\nthree\n", File.ReadAllText(Path.Combine(_repo.WorkTree, "a.txt")));

        var entry = Assert.Single(await _session.ListStashesAsync());
        Assert.Equal(GitApplyStatus.Done, (await _session.ApplyStashAsync(entry)).Status);
        Assert.Equal("changed\n", File.ReadAllText(Path.Combine(_repo.WorkTree, "a.txt")));
        // Dropping without confirmation is refused with NotAllowed and keeps the entry; only the
        // confirmed drop removes it.
        Assert.Equal(GitOperationStatus.NotAllowed, (await _session.DropStashAsync(entry, false)).Status);
        Assert.True((await _session.DropStashAsync(entry, true)).Succeeded);
        Assert.Empty(await _session.ListStashesAsync());
    }

    [Fact]
    public async Task TagCreateAndDelete()
    {
        // Giving a message makes an annotated tag, which IsAnnotated confirms.
        Assert.True((await _session.CreateTagAsync("v1", message: "release")).Succeeded);
        Assert.Contains(await _session.ListTagsAsync(), t => t.Name == "v1" && t.IsAnnotated);
        Assert.False((await _session.DeleteTagAsync("v1", confirmed: false)).Succeeded);
        Assert.True((await _session.DeleteTagAsync("v1", confirmed: true)).Succeeded);
        Assert.Empty(await _session.ListTagsAsync());
    }

    [Fact]
    public async Task HistoryPageAndCommitFiles()
    {
        _repo.Commit("b.txt", "b", "second");
        // Arguments are skip 0 and count 1, so the page holds only the newest commit, "second";
        // HasMore is true because "first" is still left.
        var page = await _session.ReadHistoryPageAsync(null, new GitHistoryFilter(), 0, 1);
        Assert.True(page.HasMore);
        Assert.Equal("second", Assert.Single(page.Commits).Subject);

        var commit = await _session.ReadCommitAsync("HEAD");
        // HEAD only added b.txt, so exactly one changed file is listed.
        var file = Assert.Single(await _session.ReadCommitFilesAsync(commit!));
        var diff = await _session.ReadCommitFileDiffAsync(commit!, file);
        Assert.Equal(FileDiffViewKind.Text, diff.Kind);
        // An unknown revision yields null rather than an exception.
        Assert.Null(await _session.ReadCommitAsync("no-such-revision"));
    }

    [Fact]
    public async Task TextFileDiffAndPartialStage()
    {
        // Line one changes and "four" is appended; the test expects both changes in a single hunk.
        _repo.Write("a.txt", "ONE\ntwo\nthree\nfour\n");
        var entry = (await _session.ReadStatusAsync()).Entries.Single(e => e.Path == "a.txt");
        var view = await _session.ReadFileDiffAsync(entry);
        var hunk = Assert.Single(view.Hunks);
        Assert.Equal(FileDiffViewKind.Text, view.Kind);

        var source = (await _session.ReadPatchSourceAsync("a.txt", staged: false)).Source;
        // Position of the added "four" line within the first hunk's lines, used as the only
        // selected line.
        int added = source.Hunks[0].Lines.Select((l, i) => (l, i)).First(x => x.l.Text == "four").i;
        // Only that line is staged, so the index gets "four" while the "ONE" change stays in the
        // work tree.
        Assert.True((await _session.StageSelectionAsync(source, [new GitPatchSelection(0, [added])])).Succeeded);

        Assert.Equal("one\ntwo\nthree\nfour\n", _repo.Git("show", ":a.txt"));
        Assert.True(hunk.NewCount > 0);
    }

    [Fact]
    public async Task ConflictsListedAfterAConflictingMerge()
    {
        // Both branches rewrite a.txt differently; merging other into main then leaves a
        // both-modified conflict. GitAllowingFailure is used because the merge exits with an
        // error.
        _repo.Git("checkout", "-q", "-b", "other");
        _repo.Commit("a.txt", "theirs\n", "theirs");
        _repo.Git("checkout", "-q", "main");
        _repo.Commit("a.txt", "ours\n", "ours");
        _repo.GitAllowingFailure("merge", "other");

        var conflict = Assert.Single(await _session.ReadConflictsAsync());
        Assert.Equal("a.txt", conflict.Path);
        Assert.Equal(GitConflictKind.BothModified, conflict.Kind);
        // A path that is not conflicted gives null.
        Assert.Null(await _session.MergeConflictAsync("not-conflicted.txt"));
    }

    [Fact]
    public async Task UndoTheLastCommit()
    {
        _repo.Commit("a.txt", "second\n", "second");
        // Without confirmation only a plan comes back and history is untouched: both commits are
        // still there.
        var plan = await _session.UndoLastOperationAsync(GitResetMode.Soft, confirmed: false);
        Assert.Equal("2", _repo.Git("rev-list", "--count", "HEAD").Trim());
        Assert.NotNull(plan.Plan);

        // The confirmed soft reset moves HEAD back so that "first" is the latest commit again.
        var undone = await _session.UndoLastOperationAsync(GitResetMode.Soft, confirmed: true);
        Assert.Equal(GitOperationStatus.Succeeded, undone.Status);
        Assert.Equal("first", _repo.Git("log", "-1", "--format=%s").Trim());
    }

    [Fact]
    public async Task SettingsRoundTripAndWorkspaceRefusesAPlainFolder()
    {
        // Settings live under the repository's root folder. A second store instance reloads them,
        // so the check does not rest on the first instance's state.
        var store = new UserSettingsStore(_repo.Root, NullLogger<UserSettingsStore>.Instance);
        store.Save(store.Load() with { Theme = "dark", UiScale = 1.25 });
        var loaded = new UserSettingsStore(_repo.Root, NullLogger<UserSettingsStore>.Instance).Load();
        Assert.Equal(("dark", (double?)1.25), (loaded.Theme, loaded.UiScale));

        // This folder sits beside the work tree, so no repository encloses it.
        var plain = Directory.CreateDirectory(Path.Combine(_repo.Root, "plain")).FullName;
        await using var workspace = new Workspace(new GitRepositoryOpenService(Opener(_repo)),
            l => new RepositorySession(l, _repo.Runner, NullLoggerFactory.Instance, new FormatRegistry([])),
            store, new RecentRepositories(store, NullLogger<RecentRepositories>.Instance), NullLogger<Workspace>.Instance);
        var result = await workspace.OpenAsync(plain, default);
        // Opening reports Failed and hands out no repository.
        Assert.Equal(WorkspaceOpenStatus.Failed, result.Status);
        Assert.Null(result.Repository);
    }
}
