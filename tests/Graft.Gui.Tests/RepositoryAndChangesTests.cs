/*
 * Drives the main window view models from a service provider made by GuiHost.NewServices against
 * temporary git repositories. It checks each result in two places: in view model state, and by
 * asking git or the file system directly. Every repository comes from Repo(), which adds an empty
 * root commit so that HEAD exists. The changes tests go through OpenChangesAsync, which opens the
 * repository and refreshes the list before returning. Work that view models finish in the
 * background is awaited with Until, which pumps the UI dispatcher between polls.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Graft.Core.Git.Tests;
using Graft.Gui.ViewModels;
using Graft.Gui.Views;
using Graft.Logging;
using Microsoft.Extensions.DependencyInjection;
using Graft.Modules.Unreal.Tests;

namespace Graft.Gui.Tests;

/// <summary>
/// Issue 14's jobs through the view models Program builds: the welcome page (open, create, clone,
/// recent), repository tabs and workspaces, the changes list and the commit panel.
/// </summary>
public class RepositoryAndChangesTests
{
    [Fact]
    public Task OpenFolderTakesARepositoryOrASubfolderAndRefusesAPlainFolder() => GuiHost.Run(async () =>
    {
        using var repo = Repo();
        // Repo already made the empty root commit, so this is the second commit, and the sub
        // folder exists on disk for the open below.
        repo.Commit("sub/a.txt", "one\n", "first");
        await using var services = GuiHost.NewServices();
        var main = services.GetRequiredService<MainWindowViewModel>();

        // A subfolder is passed in, but the assertion expects the work tree root, so opening must
        // resolve upward to the repository.
        await main.OpenPathAsync(Path.Combine(repo.WorkTree, "sub"));
        Assert.Equal(repo.WorkTree, main.RepositoryPath);
        Assert.False(main.IsWelcomeVisible);

        // This temporary folder lies outside any repository. Opening it must set Message and leave
        // the already open repository as the single tab and the active path.
        var plain = Directory.CreateTempSubdirectory("graft-plain-").FullName;
        await main.OpenPathAsync(plain);
        Assert.NotNull(main.Message);
        Assert.Equal(repo.WorkTree, main.RepositoryPath);
        Assert.Single(main.Repositories);
    });

    [Fact]
    public Task WelcomeCreatesANewRepositoryAndOpensIt() => GuiHost.Run(async () =>
    {
        await using var services = GuiHost.NewServices();
        var main = services.GetRequiredService<MainWindowViewModel>();
        // Welcome is expected to be non-null as soon as the view model is resolved, before any
        // repository is open.
        var welcome = main.Welcome!;
        // The create mode is chosen before the fields are filled. RunCommand then acts on
        // TargetPath, which is asserted to be the opened repository.
        welcome.ShowCreateCommand.Execute(null);
        welcome.ParentFolder = Directory.CreateTempSubdirectory("graft-create-").FullName;
        welcome.FolderName = "fresh";

        await welcome.RunCommand.ExecuteAsync();

        Assert.Null(welcome.Error);
        Assert.Equal(welcome.TargetPath, main.RepositoryPath);
        // Finding the .git folder shows that a real init ran, not just that a folder was made.
        Assert.True(Directory.Exists(Path.Combine(welcome.TargetPath, ".git")));
    });

    [Fact]
    public Task WelcomeClonesALocalRepositoryShowingProgressThenOpensIt() => GuiHost.Run(async () =>
    {
        using var source = Repo();
        source.Commit("a.txt", "one\n", "first");
        await using var services = GuiHost.NewServices();
        var main = services.GetRequiredService<MainWindowViewModel>();
        var welcome = main.Welcome!;
        welcome.ShowCloneCommand.Execute(null);
        // Progress is collected through PropertyChanged because it changes while the clone runs,
        // and RunCommand returns only after it ends.
        var progress = new List<string>();
        welcome.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(WelcomeViewModel.ProgressText) && welcome.ProgressText is { } text)
                progress.Add(text);
        };
        // A local work tree path serves as the clone URL, so no network is involved.
        welcome.Url = source.WorkTree;
        welcome.ParentFolder = Directory.CreateTempSubdirectory("graft-clone-").FullName;

        await welcome.RunCommand.ExecuteAsync();

        Assert.Null(welcome.Error);
        Assert.NotEmpty(progress);
        // The clone must land in ParentFolder joined with "repo", and its a.txt must hold the
        // committed content.
        Assert.Equal(Path.Combine(welcome.ParentFolder, "repo"), main.RepositoryPath);
        Assert.Equal("one\n", File.ReadAllText(Path.Combine(main.RepositoryPath!, "a.txt")));
    });

    [Fact]
    public Task RecentListReopensARepository() => GuiHost.Run(async () =>
    {
        using var first = Repo();
        using var second = Repo();
        await using var services = GuiHost.NewServices();
        var main = services.GetRequiredService<MainWindowViewModel>();
        // Opening and then closing the first repository puts it in the recent list. The second
        // stays active, so reopening from recent has to switch the active path back.
        await main.OpenPathAsync(first.WorkTree);
        await main.CloseAsync(first.WorkTree);
        await main.OpenPathAsync(second.WorkTree);

        // Single fails if the first path appears in the recent list zero times or more than once.
        await main.Welcome!.Recent.Single(r => r.Path == first.WorkTree).OpenCommand.ExecuteAsync();

        Assert.Equal(first.WorkTree, main.RepositoryPath);
    });

    [Fact]
    public Task TwoRepositoriesOpenSideBySideSwitchAndClose() => GuiHost.Run(async () =>
    {
        using var first = Repo();
        using var second = Repo();
        await using var services = GuiHost.NewServices();
        var main = services.GetRequiredService<MainWindowViewModel>();
        await main.OpenPathAsync(first.WorkTree);
        await main.OpenPathAsync(second.WorkTree);
        // Tabs keep their opening order, and the last opened tab is the active one.
        Assert.Equal([first.WorkTree, second.WorkTree], main.Repositories.Select(r => r.Path));
        Assert.True(main.Repositories[1].IsActive);

        await main.Repositories[0].ActivateCommand.ExecuteAsync();
        Assert.Equal(first.WorkTree, main.RepositoryPath);
        Assert.True(main.Repositories[0].IsActive);

        // Closing the active first tab leaves one tab, and the active path falls to the remaining
        // repository.
        await main.Repositories[0].CloseCommand.ExecuteAsync();
        Assert.Equal(second.WorkTree, Assert.Single(main.Repositories).Path);
        Assert.Equal(second.WorkTree, main.RepositoryPath);
    });

    [Fact]
    public Task WorkspacesAreCreatedRenamedSwitchedDeletedAndRestoredOnTheNextStart() => GuiHost.Run(async () =>
    {
        using var repo = Repo();
        // The provider is deliberately not under await using: it is disposed explicitly before a
        // second provider is built, so the first start's state is written before the restart reads
        // it.
        var services = GuiHost.NewServices();
        var main = services.GetRequiredService<MainWindowViewModel>();
        await main.InitializeAsync();
        // The starting count is taken after InitializeAsync, so the final delete can be compared
        // with it whatever workspaces already existed.
        var initial = main.Workspaces.Count;

        // The Begin commands set the draft mode, and CommitWorkspaceNameCommand creates or renames
        // depending on which Begin command ran last.
        main.BeginCreateWorkspaceCommand.Execute(null);
        main.WorkspaceNameDraft = "Art";
        await main.CommitWorkspaceNameCommand.ExecuteAsync();
        Assert.Equal("Art", main.ActiveWorkspaceName);
        await main.OpenPathAsync(repo.WorkTree);
        main.BeginRenameWorkspaceCommand.Execute(null);
        main.WorkspaceNameDraft = "Art 2";
        await main.CommitWorkspaceNameCommand.ExecuteAsync();
        Assert.Contains(main.Workspaces, w => w.Name == "Art 2" && w.IsActive);

        // Switching to another workspace leaves no repository open; switching back to "Art 2"
        // brings its repository back.
        await main.Workspaces.First(w => !w.IsActive).SwitchCommand.ExecuteAsync();
        Assert.False(main.HasRepository);
        await main.Workspaces.Single(w => w.Name == "Art 2").SwitchCommand.ExecuteAsync();
        Assert.Equal(repo.WorkTree, main.RepositoryPath);
        await services.DisposeAsync();

        // The next start, on the same data folder, comes back on the same workspace and repository.
        var again = new ServiceCollection();
        // Services are built the way Program does it, not through GuiHost.NewServices, so the view
        // model starts as a real next start would.
        Program.ConfigureServices(again, GraftLogging.Configure(again, "gui", []));
        await using var restarted = again.BuildServiceProvider();
        var next = restarted.GetRequiredService<MainWindowViewModel>();
        await next.InitializeAsync();
        Assert.Equal("Art 2", next.ActiveWorkspaceName);
        Assert.Equal(repo.WorkTree, next.RepositoryPath);

        // Delete only opens a confirmation; the workspace is removed by
        // ConfirmDeleteWorkspaceCommand.
        next.DeleteWorkspaceCommand.Execute(null);
        Assert.True(next.IsDeleteWorkspaceConfirmOpen);
        await next.ConfirmDeleteWorkspaceCommand.ExecuteAsync();
        Assert.Equal(initial, next.Workspaces.Count);
        Assert.DoesNotContain(next.Workspaces, w => w.Name == "Art 2");
    });

    [Fact]
    public Task ChangesListAndTreeStageAndUnstageAFileAndAllFiles() => GuiHost.Run(async () =>
    {
        using var repo = Repo();
        repo.Commit("a.txt", "one\n", "first");
        repo.Write("a.txt", "two\n");
        repo.Write("docs/b.txt", "new\n");
        var (services, changes) = await OpenChangesAsync(repo);
        await using var _ = services;
        // a.txt is modified and docs/b.txt is untracked, so both are unstaged in this order, and
        // the tree shows a docs folder row.
        Assert.Equal(["a.txt", "docs/b.txt"], changes.UnstagedEntries.Select(e => e.Path));
        Assert.Contains(changes.UnstagedTree.Rows, r => r.IsFolder && r.Name == "docs");

        // Setting IsStaged starts staging in the background without returning a task, so Until
        // polls for the result.
        changes.UnstagedEntries.Single(e => e.Path == "a.txt").IsStaged = true;
        await Until(() => changes.StagedEntries.Count == 1);
        // The index is checked through git itself; the trailing newline is part of git's output.
        Assert.Equal("a.txt\n", repo.Git("diff", "--cached", "--name-only"));
        changes.StagedEntries[0].IsStaged = false;
        await Until(() => changes.StagedEntries.Count == 0);

        // Stage all and unstage all return tasks, so the counts are checked right after awaiting
        // them, with no polling.
        await changes.StageAllAsync();
        Assert.Equal(2, changes.StagedEntries.Count);
        await changes.UnstageAllAsync();
        Assert.Empty(repo.Git("diff", "--cached", "--name-only"));
        Assert.Equal(2, changes.UnstagedEntries.Count);
    });

    [Fact]
    public Task ChosenLinesOfATextFileAreStaged() => GuiHost.Run(async () =>
    {
        using var repo = Repo();
        var lines = Enumerable.Range(1, 12).Select(i => $"line {i}").ToArray();
        repo.Commit("a.txt", string.Join("\n", lines) + "\n", "first");
        lines[0] = "first changed";
        lines[11] = "last changed";
        repo.Write("a.txt", string.Join("\n", lines) + "\n");
        var (services, changes) = await OpenChangesAsync(repo);
        await using var _ = services;
        // Lines are picked in the Changes view's diff list, in the main window as Program builds it.
        var startup = Program.CreateMainStartup(services);
        startup.Window.Show();
        changes.SelectedEntry = changes.UnstagedEntries.Single();
        // CanPickLines is awaited because the selected entry's diff loads asynchronously.
        await Until(() => changes.CanPickLines);
        var diff = startup.Window.GetVisualDescendants().OfType<ChangesView>().Single().FindControl<ListBox>("DiffList")!;
        foreach (var line in changes.DiffLines.Where(l => l.IsChange && l.HunkIndex == 0))
            diff.SelectedItems!.Add(line);
        Assert.Equal(2, changes.PickedChangeCount);
        await changes.ApplyLinesCommand.ExecuteAsync();
        startup.Window.Close();

        var staged = repo.Git("diff", "--cached");
        // The staged diff holds the first edit but not the last, which proves only the picked hunk
        // reached the index.
        Assert.Contains("+first changed", staged);
        Assert.DoesNotContain("last changed", staged);
    });

    [Fact]
    public Task DiscardAsksFirstThenRestoresTheFile() => GuiHost.Run(async () =>
    {
        using var repo = Repo();
        repo.Commit("a.txt", "one\n", "first");
        repo.Write("a.txt", "two\n");
        var (services, changes) = await OpenChangesAsync(repo);
        await using var _ = services;

        changes.SelectedEntry = changes.UnstagedEntries.Single();
        // Requesting a discard only opens the confirmation; the assertion two lines down shows the
        // file is still untouched.
        changes.RequestDiscardCommand.Execute(null);
        Assert.True(changes.IsDiscardConfirmOpen);
        Assert.Equal("two\n", File.ReadAllText(Path.Combine(repo.WorkTree, "a.txt")));

        await changes.ConfirmDiscardCommand.ExecuteAsync();
        Assert.Equal("one\n", File.ReadAllText(Path.Combine(repo.WorkTree, "a.txt")));
        // After the discard the working tree matches HEAD, so no entries remain.
        Assert.Empty(changes.Entries);
    });

    [Fact]
    public Task TextDiffAndStructuralCardsOfAChangedAsset() => GuiHost.Run(async () =>
    {
        using var repo = Repo();
        repo.Commit("a.txt", "one\n", "first");
        // The committed package and the working copy differ only in Answer (1, then 2), which
        // should give one card row.
        File.WriteAllBytes(Path.Combine(repo.WorkTree, "BP_Door.uasset"), TestPackages.Write(new(Answer: 1)));
        repo.Git("add", "BP_Door.uasset");
        repo.Git("commit", "-q", "-m", "asset");
        repo.Write("a.txt", "two\n");
        File.WriteAllBytes(Path.Combine(repo.WorkTree, "BP_Door.uasset"), TestPackages.Write(new(Answer: 2)));
        var (services, changes) = await OpenChangesAsync(repo);
        await using var _ = services;

        // The text file is selected first, and Until waits for added lines because the diff loads
        // asynchronously.
        changes.SelectedEntry = changes.Entries.Single(e => e.Path == "a.txt");
        await Until(() => changes.DiffLines.Any(l => l.IsAdded));
        Assert.True(changes.IsTextDiff);
        Assert.Contains(changes.DiffLines, l => l.IsAdded && l.Text.Contains("two"));

        changes.SelectedEntry = changes.Entries.Single(e => e.Path == "BP_Door.uasset");
        // Selecting the asset switches the diff to structural cards; one card is expected, with a
        // row going from "1" to "2".
        await Until(() => changes.IsAssetDiff);
        var card = Assert.Single(changes.Cards.Content);
        Assert.Contains(card.Rows, r => r.Old == "1" && r.New == "2");
    });

    [Fact]
    public Task CommitWithSummaryAndDescriptionThenAmendIt() => GuiHost.Run(async () =>
    {
        using var repo = Repo();
        repo.Commit("a.txt", "one\n", "first");
        repo.Write("a.txt", "two\n");
        var (services, changes) = await OpenChangesAsync(repo);
        await using var _ = services;
        var panel = services.GetRequiredService<CommitPanelViewModel>();
        await changes.StageAllAsync();

        // With changes staged but an empty summary, the commit command is disabled.
        Assert.False(panel.CommitCommand.CanExecute(null));
        panel.Summary = "Second";
        panel.Description = "Why it changed.";
        Assert.True(panel.CommitCommand.CanExecute(null));
        await panel.CommitCommand.ExecuteAsync();
        // The summary and the description are joined by a blank line in the commit message.
        Assert.Equal("Second\n\nWhy it changed.", repo.Git("log", "-1", "--format=%B").Trim());
        Assert.Empty(changes.Entries);

        // An amend replaces the last commit, so the message is only the new summary and the count
        // stays at 3: root, first and Second.
        panel.AmendChecked = true;
        panel.Summary = "Second, amended";
        await panel.CommitCommand.ExecuteAsync();
        Assert.Equal("Second, amended", repo.Git("log", "-1", "--format=%B").Trim());
        Assert.Equal("3", repo.Git("rev-list", "--count", "HEAD").Trim());
    });

    [Fact]
    public Task CommitAndPushToABareRemote() => GuiHost.Run(async () =>
    {
        using var repo = Repo();
        repo.Commit("a.txt", "one\n", "first");
        var bare = Path.Combine(repo.Root, "remote.git");
        // The first push sets the upstream that CommitAndPushCommand pushes to.
        repo.Git("init", "-q", "--bare", bare);
        repo.Git("remote", "add", "origin", bare);
        repo.Git("push", "-q", "-u", "origin", "main");
        repo.Write("a.txt", "two\n");
        var (services, changes) = await OpenChangesAsync(repo);
        await using var _ = services;
        var panel = services.GetRequiredService<CommitPanelViewModel>();
        await changes.StageAllAsync();
        panel.Summary = "Pushed";

        await panel.CommitAndPushCommand.ExecuteAsync();
        // The push finishes in the background, so the test polls until origin/main equals HEAD.
        await Until(() => repo.Git("rev-parse", "origin/main") == repo.Git("rev-parse", "HEAD"));
        // The bare repository's own log is read to confirm that the commit arrived there.
        Assert.Equal("Pushed", repo.Git("--git-dir", bare, "log", "-1", "--format=%s", "main").Trim());
    });

    /// <summary>
    /// Starts every repository with an empty root commit so that HEAD resolves even in tests that
    /// commit nothing themselves.
    /// </summary>
    private static TempRepo Repo()
    {
        var repo = new TempRepo();
        repo.Git("commit", "-q", "--allow-empty", "-m", "root");
        return repo;
    }

    /// <summary>
    /// The caller owns the returned provider and disposes it. The refresh is awaited so that the
    /// entries are filled before the view model is handed back.
    /// </summary>
    private static async Task<(ServiceProvider Services, ChangesViewModel Changes)> OpenChangesAsync(TempRepo repo)
    {
        var services = GuiHost.NewServices();
        var main = services.GetRequiredService<MainWindowViewModel>();
        await main.OpenPathAsync(repo.WorkTree);
        await main.Changes.RefreshAsync();
        return (services, main.Changes);
    }

    /// <summary>Lets posted work and git runs finish until the condition holds (or five seconds pass).</summary>
    private static async Task Until(Func<bool> condition)
    {
        // 250 rounds of 20 ms make the five-second limit. RunJobs runs the work posted to the UI
        // thread so its results become visible between waits.
        for (var i = 0; i < 250 && !condition(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
        // The condition is checked one last time, so a timeout fails the test through an ordinary
        // assertion.
        Assert.True(condition());
    }
}
