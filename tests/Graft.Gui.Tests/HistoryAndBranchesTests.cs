/*
 * Exercises history, commit details, the file inspector, branches, remotes, worktrees and stash
 * through the main window's view models, each test on its own TempRepo. App.OpenAsync copies the
 * repository's git environment into this process, builds fresh services, shows the main window
 * through Program's startup and opens the repository through Workspace. Disposing the app closes
 * the window and the services. Until polls with dispatcher pumping for up to 20 s. Select waits
 * for history to settle before choosing a commit. ManyCommits writes a long history in one
 * fast-import stream. Each test checks both view-model state and the repository through git.
 */
using System.Diagnostics;
using System.Text;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Graft.Application.Workspaces;
using Graft.Core.Git.Tests;
using Graft.Gui.ViewModels;
using Graft.Gui.Views;
using Microsoft.Extensions.DependencyInjection;
using Graft.Modules.Unreal.Tests;

namespace Graft.Gui.Tests;

/// <summary>
/// History, commit details, file inspector, branches, worktrees, stash and tags, each from the
/// main window as Program builds it, on repositories made with the real git.
/// </summary>
public class HistoryAndBranchesTests
{
    [Fact]
    public Task HistoryShowsLanesAndRefLabelsSearchesPagesAndHidesBranches() => GuiHost.Run(async () =>
    {
        using var repo = new TempRepo();
        // 205 commits on main plus one on feature make 206 in all, more than one page, so a second
        // page must load.
        ManyCommits(repo, 205);
        repo.Git("tag", "v1");
        // feature starts at HEAD~1, so its commit sits on a different lane from main's tip.
        repo.Git("switch", "-q", "-c", "feature", "HEAD~1");
        var feature = repo.Commit("f.txt", "f\n", "feature work");
        repo.Git("switch", "-q", "main");
        // await using closes the app before the repository is disposed, since they are released in
        // reverse order.
        await using var app = await App.OpenAsync(repo);
        var history = app.Main.History;

        // The first load stops at PageSize with HasMore still true.
        await Until(() => history.Commits.Count == HistoryViewModel.PageSize && history.HasMore, "first page");
        // main's tip is found by its ref label; it is HEAD and also carries tag v1.
        var tip = history.Commits.First(c => c.RefLabels.Any(l => l.Name == "main"));
        Assert.True(tip.IsHead);
        Assert.Contains(tip.RefLabels, l => l.IsTag && l.Name == "v1");
        var featureRow = history.FindCommit(feature)!;
        Assert.NotEqual(tip.Graph.Lane, featureRow.Graph.Lane);

        await history.LoadMoreCommand.ExecuteAsync();
        await Until(() => history.Commits.Count == 206 && !history.HasMore, "second page");

        history.SearchText = "feature work";
        // Searching narrows the list to the matching commit, and the graph column is expected to
        // be hidden.
        Assert.Equal([feature], history.Commits.Select(c => c.Commit.Hash));
        Assert.False(history.GraphMetrics.IsGraphVisible);
        history.SearchText = string.Empty;

        var row = history.PanelRows.First(r => r.IsBranch && r.Branch!.Name == "feature");
        // Hiding the feature branch reloads history without its commit; ShowAll brings the commit
        // back.
        row.ToggleShownCommand.Execute(null);
        await Until(() => history.Commits.Count > 0 && history.FindCommit(feature) is null, "feature hidden");
        history.ShowAllCommand.Execute(null);
        await Until(() => history.FindCommit(feature) is not null, "feature shown again");
    });

    [Fact]
    public Task CommitActionsCheckOutBranchTagCherryPickRevertAndReset() => GuiHost.Run(async () =>
    {
        using var repo = new TempRepo();
        var first = repo.Commit("a.txt", "one\n", "first");
        repo.Git("switch", "-q", "-c", "side");
        var pick = repo.Commit("b.txt", "side\n", "side change");
        repo.Git("switch", "-q", "main");
        var third = repo.Commit("a.txt", "one\ntwo\n", "third");
        await using var app = await App.OpenAsync(repo);
        var history = app.Main.History;
        // Three commits: first, the side change and third, since the side branch is listed too.
        await Until(() => history.Commits.Count == 3, "history");

        await Select(history, first);
        // New-branch-here opens the branch dialog for the selected commit; creating the branch
        // points from-first at first.
        history.NewBranchHereCommand.Execute(null);
        var branchDialog = app.Main.Branches.BranchDialog!;
        branchDialog.Name = "from-first";
        await branchDialog.CreateCommand.ExecuteAsync();
        Assert.Equal(first, repo.Git("rev-parse", "from-first").Trim());

        // Each action is preceded by Select, which waits for the reload that the previous command
        // started.
        await Select(history, first);
        history.NewTagHereCommand.Execute(null);
        Assert.True(history.IsTagDialogOpen);
        history.TagDialog!.Name = "rel-1";
        history.TagDialog.Message = "release one";
        await history.TagDialog.CreateCommand.ExecuteAsync();
        Assert.False(history.IsTagDialogOpen);
        // cat-file reporting "tag" means an annotated tag object, not a plain ref to the commit.
        Assert.Equal("tag", repo.Git("cat-file", "-t", "rel-1").Trim());

        await Select(history, pick);
        await history.CherryPickCommand.ExecuteAsync();
        // Cherry-picking the side commit brings b.txt onto main.
        Assert.Equal("side\n", File.ReadAllText(Path.Combine(repo.WorkTree, "b.txt")));

        await Select(history, third);
        await history.RevertCommand.ExecuteAsync();
        Assert.Equal("one\n", File.ReadAllText(Path.Combine(repo.WorkTree, "a.txt")));
        // Reverting third restores a.txt to one line and adds a commit: first, third, pick, revert
        // makes 4.
        Assert.Equal("4", repo.Git("rev-list", "--count", "HEAD").Trim());

        // Every reset asks first; soft keeps the changes staged, mixed unstages, hard drops them.
        await Select(history, third);
        history.RequestResetCommand.Execute(null);
        Assert.True(history.IsResetConfirmOpen);
        // A soft reset from the revert back to third moves HEAD two commits and leaves the picked
        // b.txt and the reverted a.txt staged.
        await history.ResetSoftCommand.ExecuteAsync();
        Assert.False(history.IsResetConfirmOpen);
        Assert.Equal(third, repo.Git("rev-parse", "HEAD").Trim());
        Assert.NotEmpty(repo.Git("diff", "--cached", "--name-only").Trim());
        await Select(history, third);
        history.RequestResetCommand.Execute(null);
        // A mixed reset to the same commit keeps those changes in the work tree but clears the
        // index.
        await history.ResetMixedCommand.ExecuteAsync();
        Assert.Empty(repo.Git("diff", "--cached", "--name-only").Trim());
        await Select(history, first);
        history.RequestResetCommand.Execute(null);
        // A hard reset to first resets tracked files only. b.txt, unstaged by the mixed reset,
        // stays as an untracked file, so status skips untracked files and clean removes it
        // afterwards.
        await history.ResetHardCommand.ExecuteAsync();
        Assert.Equal(first, repo.Git("rev-parse", "HEAD").Trim());
        Assert.Empty(repo.Git("status", "--porcelain", "--untracked-files=no").Trim());
        repo.Git("clean", "-qf");

        await Select(history, pick);
        // Checking out a commit detaches HEAD, so symbolic-ref -q fails without output, which
        // reads as empty.
        await history.CheckoutCommitCommand.ExecuteAsync();
        Assert.Equal(pick, repo.Git("rev-parse", "HEAD").Trim());
        Assert.Equal(string.Empty, repo.GitAllowingFailure("symbolic-ref", "-q", "HEAD").Trim());
    });

    [Fact]
    public Task CommitDetailsShowFilesTreeContentTextAndAssetDiffs() => GuiHost.Run(async () =>
    {
        using var repo = new TempRepo();
        var asset = Path.Combine(repo.WorkTree, "Content", "BP_Hero.uasset");
        Directory.CreateDirectory(Path.GetDirectoryName(asset)!);
        // The first commit holds the default asset bytes; the second changes Answer to 7 so the
        // asset diff has a row.
        File.WriteAllBytes(asset, TestPackages.Write());
        repo.Write("src/a.txt", "one\n");
        // add -A stages both the asset and the text file for one commit.
        repo.Git("add", "-A");
        repo.Git("commit", "-q", "-m", "first");
        repo.Write("src/a.txt", "one\ntwo\n");
        File.WriteAllBytes(asset, TestPackages.Write(new(Answer: 7)));
        repo.Git("add", "-A");
        repo.Git("commit", "-q", "-m", "second");
        await using var app = await App.OpenAsync(repo);
        var history = app.Main.History;
        var details = history.Details;
        await Until(() => history.Commits.Count == 2, "history");

        // Commits[0] is the newest, the second commit, which touches two files.
        history.SelectedCommit = history.Commits[0];
        await Until(() => details.Files.Count == 2, "files");
        details.SelectedFile = details.Files.Single(f => f.Path == "src/a.txt");
        details.OpenDiffCommand.Execute(null);
        await Until(() => details.DiffLines.Any(l => l.IsAdded && l.Text.Contains("two")), "text diff");

        details.SelectedFile = details.Files.Single(f => f.IsAsset);
        await Until(() => details.IsAssetDiff && details.AssetRows.Count > 0, "asset diff");

        // Mode 1 shows the commit's tree; src is toggled open before its file can be picked.
        details.ModeIndex = 1;
        await Until(() => details.TreeRows.Any(r => r.IsFolder && r.Name == "src"), "tree");
        details.TreeRows.First(r => r.Name == "src").ToggleCommand.Execute(null);
        details.SelectedTreeFile = details.TreeRows.First(r => r.Path == "src/a.txt");
        // In tree mode the file's content appears as lines; blank ones are ignored in the
        // comparison.
        await Until(() => details.DiffLines.Select(l => l.Text).Where(t => t.Length > 0).SequenceEqual(["one", "two"]), "content");
    });

    [Fact]
    public Task FileInspectorShowsHistoryAndBlame() => GuiHost.Run(async () =>
    {
        using var repo = new TempRepo();
        repo.Commit("docs/a.txt", "one\n", "first");
        // An unrelated commit in between must not appear in the file's history.
        repo.Commit("other.txt", "x\n", "unrelated");
        repo.Commit("docs/a.txt", "one\ntwo\n", "second");
        await using var app = await App.OpenAsync(repo);
        var history = app.Main.History;
        await Until(() => history.Commits.Count == 3, "history");
        history.SelectedCommit = history.Commits[0];
        // The newest commit touches only docs/a.txt, which the inspect commands then target.
        await Until(() => history.Details.Files.Count == 1, "files");

        var inspector = app.Main.Inspector;
        history.Details.InspectHistoryCommand.Execute(null);
        Assert.True(inspector.IsOpen);
        // Runs pending jobs so the inspector view is laid out before it is checked.
        Dispatcher.UIThread.RunJobs();
        Assert.True(app.Shows<FileInspectorView, TextBlock>(t => t.Text == "a.txt"), "inspector shown");
        Assert.Equal(("a.txt", "docs"), (inspector.FileName, inspector.Folder));
        await Until(() => inspector.Commits.Count == 2, "file history");
        Assert.Equal(["second", "first"], inspector.Commits.Select(c => c.Subject));

        history.Details.InspectBlameCommand.Execute(null);
        await Until(() => inspector.Lines.Count == 2, "blame");
        Assert.True(inspector.IsBlame);
        Assert.Equal(["one", "two"], inspector.Lines.Select(l => l.Content));
        // Each line comes from a different commit, so their short hashes differ.
        Assert.NotEqual(inspector.Lines[0].ShortHash, inspector.Lines[1].ShortHash);
    });

    [Fact]
    public Task BranchesPageListsSwitchesWithCarryOrStashMergesCreatesAndQuickSwitches() => GuiHost.Run(async () =>
    {
        using var repo = new TempRepo();
        repo.Commit("a.txt", "one\n", "first");
        repo.Git("tag", "v1");
        // topic starts at main's only commit and then gets its own commit.
        repo.Git("branch", "topic");
        repo.Git("switch", "-q", "topic");
        repo.Commit("t.txt", "topic\n", "topic work");
        repo.Git("switch", "-q", "main");
        await using var app = await App.OpenAsync(repo);
        var page = app.Main.BranchesPage!;
        var branches = app.Main.Branches;
        // Two local branches, with main current and first.
        await Until(() => page.Rows.Count == 2, "local list");
        Assert.True(page.Rows[0].IsCurrent);
        page.Mode = BranchesPageViewModel.TagsMode;
        Assert.Equal(["v1"], page.Rows.Select(r => r.Name));
        page.Mode = BranchesPageViewModel.LocalMode;

        // A dirty tree asks first: carry keeps the change in the work tree.
        repo.Write("a.txt", "dirty\n");
        page.Selected = page.Rows.Single(r => r.Name == "topic");
        // With a dirty tree, switching does not happen yet; it opens the prompt.
        await page.SwitchCommand.ExecuteAsync();
        Assert.True(branches.IsSwitchPromptOpen);
        Dispatcher.UIThread.RunJobs();
        Assert.True(app.Shows<DialogsOverlay, TextBlock>(t => t.Text == branches.SwitchPromptText), "switch prompt shown");
        await branches.CarrySwitchCommand.ExecuteAsync();
        Assert.Equal("topic", repo.Git("branch", "--show-current").Trim());
        // a.txt is the same on both branches, so git can carry the edit across.
        Assert.Equal("dirty\n", File.ReadAllText(Path.Combine(repo.WorkTree, "a.txt")));

        // Stash puts the change away before switching back.
        await Until(() => page.Rows.Any(r => r.Name == "main" && !r.IsCurrent), "topic current");
        page.Selected = page.Rows.Single(r => r.Name == "main");
        await page.SwitchCommand.ExecuteAsync();
        await branches.StashSwitchCommand.ExecuteAsync();
        Assert.Equal("main", repo.Git("branch", "--show-current").Trim());
        Assert.Equal("one\n", File.ReadAllText(Path.Combine(repo.WorkTree, "a.txt")));
        // The stash message is expected to name the branch that was left, after a "graft:" prefix.
        Assert.Contains("graft: topic", repo.Git("stash", "list"));

        await Until(() => page.Rows.Any(r => r.Name == "topic" && !r.IsCurrent), "main current");
        page.Selected = page.Rows.Single(r => r.Name == "topic");
        // Merging topic into main brings in t.txt.
        await page.MergeCommand.ExecuteAsync();
        Assert.True(File.Exists(Path.Combine(repo.WorkTree, "t.txt")));

        page.NewBranchCommand.Execute(null);
        branches.BranchDialog!.Name = "made-here";
        await branches.BranchDialog.CreateCommand.ExecuteAsync();
        // The dialog closes once the branch is made.
        Assert.Null(branches.BranchDialog);
        await Until(() => page.Rows.Any(r => r.Name == "made-here"), "created branch listed");

        // The popover's quick switch: type, Enter.
        var popover = app.Main.Popover;
        popover.Opened();
        popover.Query = "made";
        // The highlighted match for "made" is the new branch. The switch runs in the background,
        // so the test waits for the current branch and for the panel not to be busy.
        popover.ActivateHighlighted();
        await Until(() => repo.Git("branch", "--show-current").Trim() == "made-here" && !branches.IsBusy, "quick switch");
    });

    [Fact]
    public Task FetchPullAndPushAgainstABareRemote() => GuiHost.Run(async () =>
    {
        using var repo = new TempRepo();
        repo.Commit("a.txt", "one\n", "first");
        var bare = Path.Combine(repo.Root, "remote.git");
        // The bare remote sits in Root beside the work tree, with main as its first branch.
        repo.Git("init", "-q", "--bare", "-b", "main", bare);
        repo.Git("remote", "add", "origin", bare);
        repo.Git("push", "-q", "-u", "origin", "main");
        var other = Path.Combine(repo.Root, "other");
        repo.Git("clone", "-q", bare, other);
        // The clone has no local identity, so -c supplies one; --allow-empty needs no file change.
        Git(repo, other, "-c", "user.name=Two", "-c", "user.email=two@example.invalid", "commit", "-q", "--allow-empty", "-m", "from elsewhere");
        Git(repo, other, "push", "-q", "origin", "main");
        await using var app = await App.OpenAsync(repo);
        // The page's header runs the branch panel's fetch, pull and push.
        var branches = app.Main.BranchesPage!.Branches;
        await Until(() => branches.HasCurrentBranch, "branches");

        await branches.FetchCommand.ExecuteAsync();
        Assert.False(branches.IsMessageError, branches.Message);
        // Fetch alone leaves main one commit behind; pull then brings that commit in.
        await Until(() => branches.CurrentHasBehind, "behind after fetch");
        await branches.PullCommand.ExecuteAsync();
        Assert.False(branches.IsMessageError, branches.Message);
        Assert.Equal("from elsewhere", repo.Git("log", "-1", "--format=%s").Trim());

        repo.Commit("b.txt", "two\n", "local work");
        await branches.PushCommand.ExecuteAsync();
        Assert.False(branches.IsMessageError, branches.Message);
        // Push moves the bare remote's main to the local HEAD.
        Assert.Equal(repo.Git("rev-parse", "HEAD").Trim(), Git(repo, bare, "rev-parse", "main").Trim());
    });

    [Fact]
    public Task WorktreesAreListedAddedAndOpenedAsRepositories() => GuiHost.Run(async () =>
    {
        using var repo = new TempRepo();
        repo.Commit("a.txt", "one\n", "first");
        await using var app = await App.OpenAsync(repo);
        var branches = app.Main.Branches;
        // At first the main work tree is the only worktree.
        await Until(() => branches.Worktrees.Count == 1, "worktree list");

        app.Main.BranchesPage!.NewWorktreeCommand.Execute(null);
        var dialog = branches.WorktreeDialog!;
        dialog.BranchName = "wt-branch";
        var folder = Path.Combine(repo.Root, "wt");
        dialog.Folder = folder;
        // OpenAfter false keeps the current repository open so the list can be checked.
        dialog.OpenAfter = false;
        await dialog.CreateCommand.ExecuteAsync();
        Assert.Null(branches.WorktreeDialog);
        Assert.True(File.Exists(Path.Combine(folder, "a.txt")));
        await Until(() => branches.Worktrees.Count == 2, "new worktree listed");

        // The worktree row that is not current is the new one; activating it opens that folder as
        // the repository.
        var row = app.Main.History.PanelRows.First(r => r.IsWorktree && !r.IsCurrent);
        row.Activate();
        // Full paths are compared so differently written forms of the same folder still match.
        await Until(() => app.Main.RepositoryPath is { } p && Path.GetFullPath(p) == Path.GetFullPath(folder), "worktree opened");
        await Until(() => branches.CurrentBranchName == "wt-branch", "worktree branches");
    });

    [Fact]
    public Task StashCreatesListsShowsAppliesPopsAndDropsAfterAsking() => GuiHost.Run(async () =>
    {
        using var repo = new TempRepo();
        repo.Commit("a.txt", "one\n", "first");
        await using var app = await App.OpenAsync(repo);
        var stash = app.Main.Stash!;
        await Until(() => stash.IsEmpty, "empty stash");

        repo.Write("a.txt", "one\nchanged\n");
        repo.Write("new.txt", "untracked\n");
        stash.OpenComposerCommand.Execute(null);
        stash.NewMessage = "my work";
        // IncludeUntracked puts new.txt into the stash and takes it out of the work tree.
        stash.IncludeUntracked = true;
        await stash.CreateCommand.ExecuteAsync();
        Assert.False(File.Exists(Path.Combine(repo.WorkTree, "new.txt")));
        // One entry with two files: the changed a.txt and the untracked new.txt.
        await Until(() => stash.Entries.Count == 1 && stash.Files.Count == 2, "entry and files");
        Assert.Contains("my work", stash.Title);
        stash.SelectedFile = stash.Files.Single(f => f.Path == "a.txt");
        await Until(() => stash.DiffLines.Any(l => l.IsAdded && l.Text == "+changed"), "file diff");

        // Apply restores the change but keeps the entry.
        await stash.ApplyCommand.ExecuteAsync();
        Assert.Equal("one\nchanged\n", File.ReadAllText(Path.Combine(repo.WorkTree, "a.txt")));
        Assert.Single(stash.Entries);
        // Reset and clean clear the work tree so pop applies without clashing with the applied
        // copy.
        repo.Git("reset", "-q", "--hard");
        repo.Git("clean", "-qfd");

        // Pop restores new.txt and removes the entry.
        await stash.PopCommand.ExecuteAsync();
        Assert.True(File.Exists(Path.Combine(repo.WorkTree, "new.txt")));
        Assert.Empty(stash.Entries);

        repo.Git("stash", "push", "-q", "-m", "second");
        // The stash was made outside the program; RefreshAsync lets the view see it.
        await stash.RefreshAsync();
        // Drop asks first, and the entry stays until confirmed.
        stash.RequestDropCommand.Execute(null);
        Assert.True(stash.IsDropConfirmOpen);
        Assert.Single(stash.Entries);
        await stash.ConfirmDropCommand.ExecuteAsync();
        Assert.Empty(repo.Git("stash", "list").Trim());
        Assert.True(stash.IsEmpty);
    });

    /// <summary>The main window opened as Program starts it, with <paramref name="repo"/> opened through the workspace.</summary>
    private sealed class App : IAsyncDisposable
    {
        private readonly ServiceProvider _services;
        private readonly AppStartup _startup;

        private App(ServiceProvider services, AppStartup startup)
        {
            _services = services;
            _startup = startup;
        }

        /// <summary>
        /// Read from this app's own provider, so each test sees the view model of its own start.
        /// </summary>
        public MainWindowViewModel Main => _services.GetRequiredService<MainWindowViewModel>();

        /// <summary>Whether a <typeparamref name="TPart"/> matching <paramref name="match"/> shows inside a <typeparamref name="TView"/> of the window.</summary>
        public bool Shows<TView, TPart>(Func<TPart, bool> match) where TView : Control where TPart : Control =>
            _startup.Window.GetVisualDescendants().OfType<TView>()
                .SelectMany(v => v.GetVisualDescendants().OfType<TPart>())
                .Any(p => p.IsEffectivelyVisible && match(p));

        public static async Task<App> OpenAsync(TempRepo repo)
        {
            // The program's own git reads no global or system config either.
            foreach (var (key, value) in repo.Environment)
            {
                // Process-wide variables outlive the test; each OpenAsync sets them again from its
                // own repository.
                Environment.SetEnvironmentVariable(key, value);
            }

            var services = GuiHost.NewServices();
            var startup = Program.CreateMainStartup(services);
            startup.Window.Show();
            await startup.Opened();
            // Lets the startup's posted work finish before the repository is opened.
            Dispatcher.UIThread.RunJobs();
            var opened = await services.GetRequiredService<Workspace>().OpenAsync(repo.WorkTree, default);
            Assert.Equal(WorkspaceOpenStatus.Opened, opened.Status);
            Dispatcher.UIThread.RunJobs();
            return new App(services, startup);
        }

        public async ValueTask DisposeAsync()
        {
            // Close, then Closed, then the services, reversing OpenAsync.
            _startup.Window.Close();
            _startup.Closed();
            await _services.DisposeAsync();
        }
    }

    private static async Task Until(Func<bool> condition, string what)
    {
        // Measuring elapsed time rather than counting delays means slow jobs also count toward the
        // 20 s limit.
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(20), "timed out waiting for " + what);
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }

    /// <summary>Selects a commit once the graph has settled after the last command.</summary>
    private static async Task Select(HistoryViewModel history, string hash)
    {
        // Waits until no load is running and the hash has a row, so the selection is made on the
        // settled list.
        await Until(() => !history.IsLoading && history.FindCommit(hash) is not null, "commit " + hash);
        history.SelectedCommit = history.FindCommit(hash);
    }

    /// <summary>
    /// Runs through the helper with -C, so its config-free environment also applies to the clone
    /// and the bare remote.
    /// </summary>
    private static string Git(TempRepo repo, string directory, params string[] arguments) =>
        repo.Git(["-C", directory, .. arguments]);

    /// <summary>Commits <paramref name="count"/> commits on main in one fast-import run.</summary>
    private static void ManyCommits(TempRepo repo, int count)
    {
        var stream = new StringBuilder();
        for (var i = 0; i < count; i++)
        {
            // Commit i has the message "commit i", n.txt containing i, and committer time
            // 1_700_000_000 + i, so times rise in order. Lengths count characters, which equal
            // bytes here: for i = 0 the stream has "data 9" for "commit 0\n" and "data 2" for
            // "0\n".
            var message = $"commit {i}\n";
            var content = $"{i}\n";
            stream.Append($"commit refs/heads/main\ncommitter Test One <one@example.invalid> {1_700_000_000 + i} +0000\n")
                .Append($"data {message.Length}\n{message}")
                .Append($"M 644 inline n.txt\ndata {content.Length}\n{content}\n");
        }

        // fast-import reads the stream from stdin, under the same config-free environment.
        var start = new ProcessStartInfo("git", ["fast-import", "--quiet"]) { WorkingDirectory = repo.WorkTree, RedirectStandardInput = true };
        foreach (var (key, value) in repo.Environment)
        {
            start.Environment[key] = value;
        }

        using var process = Process.Start(start)!;
        process.StandardInput.Write(stream.ToString());
        // Closing stdin ends the stream so fast-import can finish.
        process.StandardInput.Close();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        // fast-import moves refs/heads/main but not the index or work tree; the hard reset brings
        // them in line with the new HEAD.
        repo.Git("reset", "-q", "--hard");
    }
}
