/*
 * Drives the Unreal and Agents modules through the full main window: an Unreal asset's diff in the
 * Changes, commit details and stash views, agent shell sessions in their own git worktrees, the
 * task board and its editor windows, and handing a task branch in as a pull request on a local
 * hosting server. Each test builds a temporary repository, then calls Program, which sets the
 * process environment, builds the services, shows the main window and opens the repository;
 * disposing the returned Opened closes the window and the services. Views load their data
 * asynchronously, so steps wait through Until, which runs posted UI jobs until a condition holds
 * or 20 seconds pass.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Headless;
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Graft.Application.Workspaces;
using Graft.Hosting.Accounts;
using Graft.Hosting.Providers;
using Graft.Sdk;
using Graft.Core.Git.Tests;
using Graft.Gui.Controls;
using Graft.Gui.ViewModels;
using Graft.Gui.Views;
using Graft.Modules.Agents;
using Graft.Modules.Agents.Tasks;
using Microsoft.Extensions.DependencyInjection;
using UAssetAPI;
using UAssetAPI.ExportTypes;
using UAssetAPI.PropertyTypes.Objects;
using UAssetAPI.UnrealTypes;

using Graft.Tests;

namespace Graft.Gui.Tests;

/// <summary>The Unreal and Agents modules as graft-gui loads them: through ModuleHost as Program.cs builds it.</summary>
public class ModulesInProgramTests
{
    /// <summary>
    /// A path relative to the work tree; it is used both to write the asset and to find its entry
    /// in every file list.
    /// </summary>
    private const string AssetPath = "Content/BP_Test.uasset";

    [Fact]
    public Task AChangedAssetShowsItsCardsGraphAndTagInChangesCommitDetailsAndStash() => GuiHost.Run(async () =>
    {
        using var repo = new TempRepo();
        // Two commits with Damage 1 and 2, then an uncommitted 3: the working diff shows 2→3, the
        // last commit 1→2, and the stash later 2→3.
        foreach (var damage in new[] { 1, 2 })
        {
            WriteAsset(repo, NodeGraph(damage));
            repo.Git("add", "--", AssetPath);
            repo.Git("commit", "-q", "-m", "damage " + damage);
        }

        WriteAsset(repo, NodeGraph(3));
        // The program starts only after the working change exists, so the first refresh already
        // sees the modified asset.
        await using var program = await Program(repo);
        var (window, main) = (program.Window, program.Main);

        // Changes: the file list tags the asset; its diff shows the graph, the property table and the cards.
        await main.Changes.RefreshAsync();
        var entry = main.Changes.Entries.Single(e => e.Path == AssetPath);
        Assert.Equal("BP", entry.TypeTag);
        main.Changes.SelectedEntry = entry;
        // The asset diff loads asynchronously; the cards' rows are read only after at least one
        // card has arrived.
        await Until(() => main.Changes.IsAssetDiff && main.Changes.Cards.Content.Count > 0);
        Assert.Contains(main.Changes.Cards.Content.SelectMany(c => c.Rows), r => (r.Label, r.Old, r.New) == ("Damage", "2", "3"));
        AssetDiffShown(window);
        // The tag must be drawn by a text block bound to this very entry, not just exist somewhere
        // in the view model.
        Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "BP" && t.DataContext == entry && t.IsEffectivelyVisible);

        // In either theme, the changed function node's title stands out from its header.
        foreach (var theme in new[] { "dark", "light" })
        {
            window.Shell.Themes.SelectedItem = window.Shell.Themes.Items.Single(t => t.Id == theme);
            // The ratio from TitleContrast lies between 1 and 21; 4.5 is the WCAG minimum for
            // normal text.
            Assert.InRange(TitleContrast(window), 4.5, 21);
        }

        // Commit details: the last commit's asset.
        window.Shell.SelectedSectionIndex = ShellViewModel.HistoryIndex;
        var history = main.History;
        // Until returns the first commit once the list has loaded, and selecting it loads the
        // details.
        history.SelectedCommit = await Until(() => history.Commits.FirstOrDefault());
        var details = history.Details;
        var file = await Until(() => details.Files.SingleOrDefault(f => f.Path == AssetPath));
        Assert.Equal("BP", file.TypeTag);
        details.SelectedFile = file;
        details.OpenDiffCommand.Execute(null);
        await Until(() => details.IsAssetDiff && details.Cards.Content.Count > 0);
        Assert.Contains(details.Cards.Content.SelectMany(c => c.Rows), r => (r.Label, r.Old, r.New) == ("Damage", "1", "2"));
        AssetDiffShown(window);

        // The stash: the working change stashed.
        repo.Git("stash", "push", "-q", "-m", "asset work");
        window.Shell.SelectedSectionIndex = ShellViewModel.StashIndex;
        var stash = main.Stash!;
        await stash.RefreshAsync();
        stash.SelectedStash = Assert.Single(stash.Entries);
        stash.SelectedFile = await Until(() => stash.Files.SingleOrDefault(f => f.Path == AssetPath));
        await Until(() => stash.IsAssetDiff && stash.Cards.Content.Count > 0);
        Assert.Contains(stash.Cards.Content.SelectMany(c => c.Rows), r => (r.Label, r.Old, r.New) == ("Damage", "2", "3"));
        AssetDiffShown(window);
    });

    /// <summary>The shown section draws the asset diff: a node graph, the property table's heading and an export card.</summary>
    private static void AssetDiffShown(Window window)
    {
        // Runs posted layout and binding work, so the visual tree matches the view models set just
        // before.
        Dispatcher.UIThread.RunJobs();
        var shown = window.GetVisualDescendants().OfType<Control>().Where(c => c.IsEffectivelyVisible).ToList();
        Assert.Contains(shown, c => c is NodeGraphControl { Graph.Nodes.Count: > 0 });
        // The table heading is recognised by a presenter whose template is the very
        // PropertyTableHeader resource of the window.
        Assert.Contains(shown, c => c is ContentPresenter { ContentTemplate: not null } p && p.ContentTemplate == window.FindResource("PropertyTableHeader"));
        Assert.Contains(shown, c => c.DataContext is ExportCardItem);
    }

    /// <summary>
    /// The contrast ratio, as the window draws it, between the first node's header fill (its most
    /// common colour) and the header pixel that differs most from it: the title's.
    /// </summary>
    private static double TitleContrast(Window window)
    {
        Dispatcher.UIThread.RunJobs();
        var graph = window.GetVisualDescendants().OfType<NodeGraphControl>().First(c => c.IsEffectivelyVisible);
        var node = graph.Graph!.Nodes[0];
        // Node coordinates are in the graph control's space; translating them gives the node's
        // corner in window pixels, which the captured frame uses.
        var origin = graph.TranslatePoint(new Point(node.X, node.Y), window)!.Value;
        using var frame = window.CaptureRenderedFrame()!;
        using var pixels = frame.Lock();
        var header = new List<double>();
        // The band runs 2 pixels inside the header's edges on every side, so borders and rounded
        // corners don't count as header pixels.
        for (var y = (int)origin.Y + 2; y < origin.Y + NodeGraphNode.HeaderHeight - 2; y++)
        {
            for (var x = (int)origin.X + 2; x < origin.X + NodeGraphNode.Width - 2; x++)
            {
                // Each pixel takes 4 bytes and each row RowBytes; bytes 2, 1 and 0 are read as
                // red, green and blue, a BGRA layout.
                var at = pixels.Address + y * pixels.RowBytes + x * 4;
                header.Add(Luminance(Marshal.ReadByte(at, 2), Marshal.ReadByte(at, 1), Marshal.ReadByte(at)));
            }
        }

        // The fill is the most frequent luminance in the band; the title is the one farthest from
        // it. For example, fill 0.05 and title 1.0 give (1.0 + 0.05) / (0.05 + 0.05) = 10.5.
        var fill = header.GroupBy(l => l).MaxBy(g => g.Count())!.Key;
        var title = header.MaxBy(l => Math.Abs(l - fill));
        return (Math.Max(fill, title) + 0.05) / (Math.Min(fill, title) + 0.05);

        static double Luminance(byte r, byte g, byte b) => 0.2126 * Linear(r) + 0.7152 * Linear(g) + 0.0722 * Linear(b);
        // Converts an sRGB channel to linear light before weighting, as the WCAG
        // relative-luminance formula does.
        static double Linear(byte c) => c / 255.0 <= 0.03928 ? c / 255.0 / 12.92 : Math.Pow((c / 255.0 + 0.055) / 1.055, 2.4);
    }

    [Fact]
    public Task AShellSessionRunsInItsWorktreeItsBranchIsGroupedAndItIsRemoved() => GuiHost.Run(async () =>
    {
        using var repo = new TempRepo();
        repo.Commit("a.txt", "one\n", "first");
        await using var program = await Program(repo);
        var (view, agents) = AgentsSection(program);

        // Starts a session with the shell profile; the session appears in the list asynchronously.
        agents.CreateCommand.Execute(AgentProfiles.Find(AgentProfiles.ShellId));
        var session = await Until(() => agents.Sessions.SingleOrDefault());
        Assert.Equal("agent/shell-1", session.Session.Branch);
        // The worktree must lie under the directory that GRAFT_DATA_DIR names in this process, not
        // inside the repository's work tree.
        Assert.StartsWith(Environment.GetEnvironmentVariable("GRAFT_DATA_DIR")!, session.WorktreePath, StringComparison.Ordinal);
        // Git, asked inside the worktree, reports the worktree itself as its top level, so it is a
        // worktree of its own and not a subfolder.
        Assert.Equal(session.WorktreePath, repo.Git("-C", session.WorktreePath, "rev-parse", "--show-toplevel").Trim());
        await Until(() => session.IsRunning);

        // Input typed into the session's shell runs in its worktree; its output shows in the view.
        Assert.True(session.SendInput("echo graft-$((40+2)) && pwd"));
        var output = view.FindControl<SelectableTextBlock>("Output")!;
        await Until(() => output.Text?.Contains("graft-42\n") == true);
        Assert.Contains("graft-42\n" + session.WorktreePath, output.Text);

        // A stop and a restart must both complete; the later steps use the restarted session.
        session.StopCommand.Execute(null);
        await Until(() => session.IsStopped);
        session.StartCommand.Execute(null);
        await Until(() => session.IsRunning);

        // The agents branch group: its own group in the history's branch panel and on the branches page.
        var main = program.Main;
        await main.Branches.RefreshAsync();
        // The branch panel gives the agents' branches a header row keyed by the module's id.
        await Until(() => main.History.PanelRows.Any(r => r.IsHeader && r.GroupKey == AgentsModule.Id));
        main.BranchesPage!.Query = "agent";
        Assert.True(Assert.Single(main.BranchesPage.Rows).IsAgentBranch);
        // Toggling the group's only filter once hides its rows; the second toggle shows them again
        // for the later steps.
        var filter = Assert.Single(main.History.GroupFilters);
        filter.ToggleCommand.Execute(null);
        await Until(() => !main.History.PanelRows.Any(r => r.GroupKey == AgentsModule.Id));
        filter.ToggleCommand.Execute(null);

        // Back to the section from another one: the rail picks it again.
        program.Window.Shell.SelectedSectionIndex = ShellViewModel.HistoryIndex;
        Dispatcher.UIThread.RunJobs();
        // Picking the section again must reuse the same view, not build a new one.
        Assert.Same(view, AgentsSection(program).View);

        // Remove asks first; the worktree goes only on the answer.
        session.AskRemoveCommand.Execute(null);
        Assert.True(session.IsRemoveConfirmOpen);
        Assert.True(Directory.Exists(session.WorktreePath));
        session.ConfirmRemoveCommand.Execute(null);
        await Until(() => agents.Sessions.Count == 0);
        Assert.False(Directory.Exists(session.WorktreePath));
        // Removing the session also removes its git worktree registration, not only the folder.
        Assert.DoesNotContain("agent/shell-1", repo.Git("worktree", "list"));
    });

    [Fact]
    public Task TheTaskBoardCreatesMovesAssignsAndAutoAssignsTasks() => GuiHost.Run(async () =>
    {
        using var repo = new TempRepo();
        repo.Commit("a.txt", "one\n", "first");
        await using var program = await Program(repo);
        var (view, agents) = AgentsSection(program);
        // Switches the Agents view from its sessions tab to the task board.
        agents.ShowTasksCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        var tasks = agents.Tasks;
        Assert.True(view.GetVisualDescendants().OfType<AgentTasksView>().Single().IsEffectivelyVisible);

        // The folder: docs/tasks of the open repository, one column per state.
        tasks.SetupCommand.Execute(null);
        var board = tasks.Board!;
        Assert.Equal(Path.Combine(repo.WorkTree, "docs", "tasks"), board.Folder);
        // Columns follow the enum's order, so Columns[0] is the column of the enum's first value.
        Assert.Equal(Enum.GetValues<AgentTaskStatus>(), tasks.Columns.Select(c => c.Status));

        tasks.OpenComposerCommand.Execute(null);
        tasks.NewTitle = "Write the docs";
        tasks.CreateCommand.Execute(null);
        var created = Assert.Single(tasks.Columns[0].Tasks);
        Assert.Equal("Write the docs", created.Title);
        Assert.True(ShownWith<AgentTaskItem>(program.Window));

        // Moving a task rewrites its file; parsing the file back proves the status was written,
        // not only held in memory.
        tasks.MoveTo(created, AgentTaskStatus.NeedsReview);
        var text = File.ReadAllText(board.Find(created.Id)!.TaskFilePath);
        Assert.Equal(AgentTaskStatus.NeedsReview, AgentTaskFile.Parse(text, board.Find(created.Id)!.FolderPath, false).Status);
        Assert.Contains("status: " + AgentTaskFile.StatusText(AgentTaskStatus.NeedsReview), text);
        // Back to Waiting, the first column, where the next step takes it from.
        tasks.MoveTo(Assert.Single(tasks.Columns.Single(c => c.Status == AgentTaskStatus.NeedsReview).Tasks), AgentTaskStatus.Waiting);

        // Assigned to the shell: a session starts on the task, which goes in progress under its name.
        var shell = AgentProfiles.Find(AgentProfiles.ShellId);
        Assert.Contains(shell, tasks.Executors);
        Assert.Single(tasks.Columns[0].Tasks).AssignCommand.Execute(shell);
        var session = await Until(() => agents.Sessions.SingleOrDefault());
        await Until(() => session.IsRunning);
        var assigned = board.Find(created.Id)!;
        // Assignment records the session's name and branch on the task and marks it in progress.
        Assert.Equal((AgentTaskStatus.InProgress, session.Name, session.Session.Branch), (assigned.Status, assigned.Assignee, assigned.Branch));
        Assert.True(agents.IsSessionsTab);

        // Auto assign: a new waiting task gets a session of its own.
        tasks.AutoProfile = shell;
        tasks.AutoAssign = true;
        // Created on the board directly, so only Refresh shows it to the view model, and auto
        // assign then picks it up.
        board.Create("Fix the login", string.Empty);
        tasks.Refresh();
        await Until(() => agents.Sessions.Count == 2);
        // Both tasks end in progress, each with its own session, and the first column is left
        // empty.
        await Until(() => tasks.Columns[0].Tasks.Count == 0);
        Assert.Equal(2, tasks.Columns.Single(c => c.Status == AgentTaskStatus.InProgress).Tasks.Count);
    });

    [Fact]
    public Task TheTaskEditorAndInstructionsWindowsOpenFromTheBoard() => GuiHost.Run(async () =>
    {
        using var repo = new TempRepo();
        repo.Commit("a.txt", "one\n", "first");
        await using var program = await Program(repo);
        var (_, agents) = AgentsSection(program);
        var tasks = agents.Tasks;
        agents.ShowTasksCommand.Execute(null);
        tasks.SetupCommand.Execute(null);
        var board = tasks.Board!;
        var task = board.Create("Login fix", "Errors arrive with 200.");
        // Puts the task in the Question state assigned to "shell-1", so the editor offers an
        // answer.
        board.SetState(task.Id, AgentTaskStatus.Question, "shell-1", null, null);
        tasks.Refresh();

        // The task editor: edit and save, answer the question, delete.
        tasks.Columns.Single(c => c.Status == AgentTaskStatus.Question).Tasks.Single().OpenCommand.Execute(null);
        // Opening a task shows an editor window owned by the main window.
        var taskWindow = Owned<AgentTaskWindow>(program.Window);
        var editor = Assert.IsType<AgentTaskEditorViewModel>(taskWindow.DataContext);
        editor.Title = "Login fix, again";
        editor.SaveCommand.Execute(null);
        Assert.False(editor.IsDirty);
        Assert.Equal("Login fix, again", board.Find(task.Id)!.Title);
        Assert.True(editor.CanAnswer);
        editor.Answer = "Use 401.";
        // Sending the answer appends it to the task's report and moves the task back to in
        // progress.
        editor.SendAnswerCommand.Execute(null);
        Assert.Contains("Use 401.", board.ReadReport(task.Id));
        Assert.Equal(AgentTaskStatus.InProgress, board.Find(task.Id)!.Status);
        editor.AskDeleteCommand.Execute(null);
        Assert.True(editor.IsDeleteConfirmOpen);
        // Deleting removes the task's folder and closes its window once the posted close has run.
        editor.ConfirmDeleteCommand.Execute(null);
        Assert.Null(board.Find(task.Id));
        Assert.False(Directory.Exists(task.FolderPath));
        Dispatcher.UIThread.RunJobs();
        Assert.DoesNotContain(taskWindow, program.Window.OwnedWindows);

        // The instructions editor: save, an empty save refused, the template restored.
        var template = File.ReadAllText(board.InstructionsPath);
        tasks.OpenInstructionsCommand.Execute(null);
        var instructionsWindow = Owned<AgentInstructionsWindow>(program.Window);
        var instructions = Assert.IsType<AgentInstructionsEditorViewModel>(instructionsWindow.DataContext);
        instructions.Text = "Work on your own branch.";
        instructions.SaveCommand.Execute(null);
        Assert.Equal("Work on your own branch.", File.ReadAllText(board.InstructionsPath));
        instructions.Text = "  ";
        // Whitespace-only text is refused: Save returns false and the file keeps its last saved
        // text.
        Assert.False(instructions.Save());
        Assert.Equal("Work on your own branch.", File.ReadAllText(board.InstructionsPath));
        instructions.RestoreTemplateCommand.Execute(null);
        // Restoring asks first; only the confirmation puts the template text back into the editor,
        // and the save writes it.
        instructions.ConfirmRestoreCommand.Execute(null);
        instructions.SaveCommand.Execute(null);
        Assert.Equal(template, File.ReadAllText(board.InstructionsPath));
        instructionsWindow.Close();
    });

    [Fact]
    public Task ATaskBranchIsHandedInAsAPullRequestOnTheStandInCheckedAndMerged() => GuiHost.Run(async () =>
    {
        using var server = new StandInServer();
        var (url, hosted) = (server.Url, server.GitRoot);
        using var repo = new TempRepo();
        repo.Commit("a.txt", "one\n", "first");
        // The bare repository's path under the server's git root matches the remote URL's path
        // "team/game.git".
        var bare = Path.Combine(hosted, "team", "game.git");
        repo.Git("init", "-q", "--bare", bare);
        repo.Git("remote", "add", "origin", url + "/team/game.git");
        // Fetches go to the server URL while pushes go straight to the bare repository on disk;
        // main is pushed so the remote has a base branch.
        repo.Git("remote", "set-url", "--push", "origin", bare);
        repo.Git("push", "-q", "origin", "main");
        await using var program = await Program(repo);
        var accounts = program.Services.GetRequiredService<AccountService>();
        // A personal access token account for the server URL, so the hosting calls below go to
        // this server.
        var added = await accounts.AddAsync(new AddAccountRequest(HostingProviderKind.GitHub, url, "alice-1", AccountAuthKind.Pat), default);
        var account = added.Value ?? throw new InvalidOperationException(added.Failure?.Message);
        // The account is removed in the finally block, so it doesn't remain after the test even if
        // an assertion fails.
        try
        {
            var (_, agents) = AgentsSection(program);
            var tasks = agents.Tasks;
            tasks.SetupCommand.Execute(null);
            var board = tasks.Board!;
            var task = board.Create("Hand me in", "Answer is 43.");
            tasks.Refresh();
            // AssignAsync is awaited, so the session already exists and is read without polling.
            await tasks.AssignAsync(Assert.Single(tasks.Columns[0].Tasks), AgentProfiles.Find(AgentProfiles.ShellId));
            var session = Assert.Single(agents.Sessions);
            File.WriteAllText(Path.Combine(session.WorktreePath, "b.txt"), "work\n");
            repo.Git("-C", session.WorktreePath, "add", "b.txt");
            // A commit in the session's worktree gives the task branch work to hand in.
            repo.Git("-C", session.WorktreePath, "commit", "-q", "-m", "the work");

            tasks.Columns.SelectMany(c => c.Tasks).Single().OpenCommand.Execute(null);
            var window = Owned<AgentTaskWindow>(program.Window);
            var handIn = Assert.IsType<AgentTaskEditorViewModel>(window.DataContext).HandIn;
            Assert.True(handIn.CanOpenPullRequest);
            handIn.OpenPullRequestCommand.Execute(null);
            // Opening the pull request pushes the branch and moves the task to review; the hand-in
            // is busy until that is done.
            await Until(() => handIn.HasPullRequest && !handIn.IsBusy);
            Assert.Contains(session.Session.Branch, repo.Git("--git-dir", bare, "branch", "--list", "agent/*"));
            Assert.Equal(AgentTaskStatus.NeedsReview, board.Find(task.Id)!.Status);
            // The stand-in's run for the head: "build" passed, "test" failed.
            Assert.Equal("Failed", handIn.ChecksKey);
            handIn.RerunCommand.Execute(null);
            await Until(() => !handIn.IsBusy && handIn.ChecksKey != "Failed");
            // The pull request number is read before accepting, because accepting deletes the task
            // and closes its editor.
            var number = handIn.PullRequestNumber!.Value;

            handIn.AskAcceptCommand.Execute(null);
            Assert.True(handIn.IsAcceptConfirmOpen);
            handIn.ConfirmAcceptCommand.Execute(null);
            // Accepting merges the pull request, then deletes the task and removes its session and
            // worktree.
            await Until(() => board.Find(task.Id) is null && agents.Sessions.Count == 0);
            Assert.False(Directory.Exists(session.WorktreePath));
            // The merge is checked on the hosting side through the app's hosting client, not
            // through the view model.
            var merged = await program.Services.GetRequiredService<Graft.Gui.Modules.GraftApp>().Hosting!.GetPullRequestAsync(number, default);
            Assert.Equal(PullRequestPhase.Merged, merged.Value!.Phase);
            Dispatcher.UIThread.RunJobs();
            Assert.False(window.IsVisible);
        }
        finally
        {
            await accounts.RemoveAsync(account.Id, default);
        }
    });

    /// <summary>
    /// Runs posted jobs first, since opening a window is posted; exactly one owned window of the
    /// type must exist, and it must be visible.
    /// </summary>
    private static T Owned<T>(Window owner) where T : Window
    {
        Dispatcher.UIThread.RunJobs();
        var window = owner.OwnedWindows.OfType<T>().Single();
        Assert.True(window.IsVisible);
        return window;
    }

    /// <summary>A graph of one call node (UAssetAPI stand-in) whose own property carries the value.</summary>
    private static byte[] NodeGraph(int value)
    {
        // An asset built in memory with fixed engine version fields; only the Damage value differs
        // between calls.
        var asset = new UAsset
        {
            LegacyFileVersion = -8, ObjectVersion = (ObjectVersion)522, ObjectVersionUE5 = (ObjectVersionUE5)1009, CustomVersionContainer = [],
            RecordedEngineVersion = new FEngineVersion { Major = 5, Minor = 4, Branch = new FString("++UE5+Release-5.4") },
        };
        // Every name in the asset goes through this helper with number 0.
        FName N(string text) => new(asset, text, 0);
        // Negative package indexes refer to imports: -1 is this package import, and the class
        // imports that follow are -2 and -3.
        asset.Imports.Add(new Import(N("/Script/CoreUObject"), N("Package"), new FPackageIndex(0), N("/Script/BlueprintGraph"), false));
        asset.Imports.Add(new Import(N("/Script/CoreUObject"), N("Class"), new FPackageIndex(-1), N("EdGraph"), false));
        asset.Imports.Add(new Import(N("/Script/CoreUObject"), N("Class"), new FPackageIndex(-1), N("K2Node_CallFunction"), false));
        // The graph export's class is import -2, the EdGraph class.
        asset.Exports.Add(new NormalExport { ObjectName = N("EventGraph"), ClassIndex = new(-2), Data = [] });
        asset.Exports.Add(new NormalExport
        {
            ObjectName = N("K2Node_CallFunction_0"), ClassIndex = new(-3), OuterIndex = new(1),
            Data = [new IntPropertyData { Name = N("NodePosX"), Value = 0 }, new IntPropertyData { Name = N("Damage"), Value = value }],
        });
        return asset.WriteData().ToArray();
    }

    private static void WriteAsset(TempRepo repo, byte[] bytes)
    {
        var full = Path.Combine(repo.WorkTree, AssetPath);
        // Creates the Content folder on first use; later calls overwrite the file.
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllBytes(full, bytes);
    }

    /// <summary>The Agents section picked in the navigation rail: its view and view model.</summary>
    private static (AgentsView View, AgentsViewModel Agents) AgentsSection(Opened program)
    {
        var shell = program.Window.Shell;
        // The module registers its sessions section under its id plus "/sessions"; the index is -1
        // if it is missing.
        var index = shell.ModuleSections.Select(s => s.Id).ToList().IndexOf(AgentsModule.Id + "/sessions");
        Assert.True(index >= 0);
        // Picked in the rail's module list, as a click picks it.
        var rail = program.Window.GetVisualDescendants().OfType<ListBox>().Single(l => ReferenceEquals(l.ItemsSource, shell.ModuleSections));
        rail.SelectedIndex = index;
        Dispatcher.UIThread.RunJobs();
        var view = Assert.IsType<AgentsView>(shell.ModuleSectionView);
        Assert.True(view.IsEffectivelyVisible);
        var agents = Assert.IsType<AgentsViewModel>(view.DataContext);
        // The view model must already see the repository the program opened.
        Assert.True(agents.HasRepository);
        return (view, agents);
    }

    /// <summary>The main window as Program.CreateMainStartup makes it, with the repository opened through the workspace.</summary>
    private static async Task<Opened> Program(TempRepo repo)
    {
        // The program's own git reads no global or system config either, and its shell (the
        // sessions' shell, from $SHELL) is the plain system shell, not the user's login setup.
        foreach (var (key, value) in repo.Environment.Append(new("SHELL", "/bin/sh")))
        {
            // These variables are set for the whole process, so they stay set for the tests that
            // run after this one.
            Environment.SetEnvironmentVariable(key, value);
        }

        var services = GuiHost.NewServices();
        var startup = Graft.Gui.Program.CreateMainStartup(services);
        var window = Assert.IsType<MainWindow>(startup.Window);
        window.Show();
        await startup.Opened();
        // The repository opens through the workspace service, as the welcome page would open it.
        Assert.Equal(WorkspaceOpenStatus.Opened, (await services.GetRequiredService<Workspace>().OpenAsync(repo.WorkTree, default)).Status);
        Dispatcher.UIThread.RunJobs();
        return new Opened(services, startup, window, services.GetRequiredService<MainWindowViewModel>());
    }

    private sealed record Opened(ServiceProvider Services, AppStartup Startup, MainWindow Window, MainWindowViewModel Main) : IAsyncDisposable
    {
        /// <summary>
        /// Closes the window before disposing the services that its view models use.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            Window.Close();
            Startup.Closed();
            await Services.DisposeAsync();
        }
    }

    /// <summary>Lets posted work run until the value shows up.</summary>
    private static async Task<T> Until<T>(Func<T?> value, int seconds = 20, [CallerLineNumber] int line = 0)
    {
        // The deadline is fixed once, so the timeout counts from the first poll.
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            Dispatcher.UIThread.RunJobs();
            // A null value, or a value that is false, counts as not yet there; anything else is
            // returned.
            if (value() is { } found && found is not false)
            {
                return found;
            }

            // A timeout fails with the caller's line, which tells which wait ran out.
            Assert.True(DateTime.UtcNow < until, $"timed out at line {line}");
            // The short pause lets background work run between polls.
            await Task.Delay(25);
        }
    }

    /// <summary>
    /// Maps true to a boxed value and false to null, so the generic Until waits for the condition
    /// to hold.
    /// </summary>
    private static Task Until(Func<bool> condition, int seconds = 20, [CallerLineNumber] int line = 0) => Until<object>(() => condition() ? true : null, seconds, line);

    /// <summary>Whether a visible control in the window shows an item of the type.</summary>
    private static bool ShownWith<T>(Window window)
    {
        Dispatcher.UIThread.RunJobs();
        // Runs posted jobs first, then looks for a visible control whose data context is an item
        // of the type.
        return window.GetVisualDescendants().OfType<Control>().Any(c => c.DataContext is T && c.IsEffectivelyVisible);
    }
}
