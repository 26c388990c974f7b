/*
 * Exercises the agents module through AgentsFixture. The UI tests run on the shared headless
 * dispatcher and each creates its own repository. They cover creating a shell session from the
 * view's + menu, removing a worktree that has changes (which first asks to force), loading the
 * task board and moving a task between its columns, and saving and restoring the instructions
 * file. A Linux-only test checks that processes working in a folder are found and ended.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Graft.Modules.Agents.Tasks;

namespace Graft.Modules.Agents.Tests;

public sealed class AgentsModuleTests
{
    [Fact]
    public Task A_session_gets_its_worktree_and_branch_is_listed_again_and_is_removed_with_it() => AgentsFixture.Ui(async () =>
    {
        using var fixture = new AgentsFixture();
        var view = (AgentsView)fixture.Section.CreateView();
        var agents = (AgentsViewModel)view.DataContext!;
        // The view is placed in a shown window so that it is part of a visual tree, which the
        // flyout below is shown against.
        new Window { Content = view }.Show();

        // The + button's menu, the way a person picks the shell from it.
        var plus = view.FindControl<Button>("NewButton")!;
        var flyout = Assert.IsType<Flyout>(plus.Flyout);
        flyout.ShowAt(plus);
        // RunJobs processes pending dispatcher work, so the flyout's content exists before its
        // buttons are searched.
        Dispatcher.UIThread.RunJobs();
        // The shell's button is found by the AgentProfile in its Tag, not by its text or position.
        var shell = ((Control)flyout.Content!).GetVisualDescendants().OfType<Button>()
            .Single(b => (b.Tag as AgentProfile)?.Id == AgentProfiles.ShellId);
        // Raising Click goes through the view's own handler, as a real press would.
        shell.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        // Session creation finishes in the background, so the test polls for it. On timeout, the
        // view model's Message is shown as the failure reason.
        Assert.True(await AgentsFixture.WaitAsync(() => agents.Sessions.Count == 1), agents.Message);
        var session = Assert.Single(agents.Sessions);
        Assert.True(Directory.Exists(session.WorktreePath));
        Assert.StartsWith(fixture.DataDirectory, session.WorktreePath, StringComparison.Ordinal);
        Assert.Equal("agent/shell-1", session.Session.Branch);
        Assert.Contains("agent/shell-1", AgentsFixture.Git(fixture.Repository, "branch", "--list", "agent/*"));
        // The view runs the system shell in the worktree.
        Assert.True(await AgentsFixture.WaitAsync(() => session.IsRunning));

        // A second view of the section reads the session back from the store.
        var again = fixture.CreateViewModel();
        // The new view model has no in-memory link to the first one, so matching Ids shows that
        // the session was read from the store.
        Assert.Equal(session.Session.Id, Assert.Single(again.Sessions).Session.Id);

        // Removal takes two steps: Ask opens the confirmation and Confirm starts the removal.
        session.AskRemoveCommand.Execute(null);
        session.ConfirmRemoveCommand.Execute(null);
        Assert.True(await AgentsFixture.WaitAsync(() => agents.Sessions.Count == 0), agents.Message);
        Assert.False(Directory.Exists(session.WorktreePath));
        Assert.Empty(fixture.CreateViewModel().Sessions);
    });

    [Fact]
    public Task A_worktree_with_changes_asks_to_force_and_is_then_removed() => AgentsFixture.Ui(async () =>
    {
        using var fixture = new AgentsFixture();
        var agents = fixture.CreateViewModel();
        // CreateAsync is called directly here, skipping the flyout used in the previous test.
        await agents.CreateAsync(AgentProfiles.Find(AgentProfiles.ShellId));
        var session = Assert.Single(agents.Sessions);
        // An untracked file makes the worktree dirty, so a plain removal is refused.
        File.WriteAllText(Path.Combine(session.WorktreePath, "work.txt"), "unsaved work");

        session.AskRemoveCommand.Execute(null);
        session.ConfirmRemoveCommand.Execute(null);
        // The first confirmation only sets RemoveNeedsForce. The session stays listed and the file
        // stays on disk.
        Assert.True(await AgentsFixture.WaitAsync(() => session.RemoveNeedsForce));
        Assert.Single(agents.Sessions);
        Assert.True(File.Exists(Path.Combine(session.WorktreePath, "work.txt")));

        // Confirming again while RemoveNeedsForce is set removes the worktree together with the
        // file.
        session.ConfirmRemoveCommand.Execute(null);
        Assert.True(await AgentsFixture.WaitAsync(() => agents.Sessions.Count == 0), agents.Message);
        Assert.False(Directory.Exists(session.WorktreePath));
    });

    [Fact]
    public Task The_task_folder_loads_into_its_columns_and_a_move_is_written_to_task_md() => AgentsFixture.Ui(() =>
    {
        using var fixture = new AgentsFixture();
        var tasks = fixture.CreateViewModel().Tasks;
        // A fresh repository has no task folder. SetupCommand creates the board at docs/tasks.
        Assert.True(tasks.NeedsSetup);
        tasks.SetupCommand.Execute(null);
        var board = tasks.Board!;
        Assert.Equal(Path.Combine(fixture.Repository, "docs", "tasks"), board.Folder);
        WriteTask(board.Folder, "login-fix", "in progress", "# Login fix\n\nErrors arrive with 200.\n");
        WriteTask(board.Folder, "docs", "todo", "# Write the docs\n");

        // The task files are written directly to disk, so Refresh is needed before the columns
        // show them.
        tasks.Refresh();

        Assert.Equal(Enum.GetValues<AgentTaskStatus>(), tasks.Columns.Select(c => c.Status));
        var waiting = Assert.Single(tasks.Columns[0].Tasks);
        Assert.Equal("Write the docs", waiting.Title);
        Assert.Equal("login-fix", Assert.Single(tasks.Columns.Single(c => c.Status == AgentTaskStatus.InProgress).Tasks).Id);

        // MoveTo rewrites the task's task.md. The file is parsed again afterwards to check the new
        // status and that the body was kept.
        tasks.MoveTo(waiting, AgentTaskStatus.NeedsReview);

        var text = File.ReadAllText(Path.Combine(board.Folder, "docs", AgentTask.TaskFileName));
        Assert.Equal(AgentTaskStatus.NeedsReview, AgentTaskFile.Parse(text, Path.Combine(board.Folder, "docs"), false).Status);
        Assert.Contains("# Write the docs", text);
        Assert.Equal("docs", Assert.Single(tasks.Columns.Single(c => c.Status == AgentTaskStatus.NeedsReview).Tasks).Id);
        Assert.Empty(tasks.Columns[0].Tasks);
        return Task.CompletedTask;
    });

    [Fact]
    public Task The_instructions_file_is_written_and_restored() => AgentsFixture.Ui(() =>
    {
        using var fixture = new AgentsFixture();
        var tasks = fixture.CreateViewModel().Tasks;
        tasks.SetupCommand.Execute(null);
        var path = tasks.Board!.InstructionsPath;
        // Setup writes a template, which is kept here to compare against after the restore.
        var template = File.ReadAllText(path);
        var editor = new AgentInstructionsEditorViewModel(path);

        // Text that is only whitespace is refused, and the file keeps the template.
        editor.Text = "   ";
        Assert.False(editor.Save());
        Assert.Equal(template, File.ReadAllText(path));

        editor.Text = "Work on your own branch.";
        editor.SaveCommand.Execute(null);
        Assert.Equal("Work on your own branch.", File.ReadAllText(path));
        Assert.False(editor.IsDirty);

        // Restoring takes two steps: the first command only opens a confirmation, and
        // ConfirmRestore puts the template back into the editor, which Save then writes.
        editor.RestoreTemplateCommand.Execute(null);
        Assert.True(editor.IsRestoreConfirmOpen);
        editor.ConfirmRestoreCommand.Execute(null);
        Assert.True(editor.Save());
        Assert.Equal(template, File.ReadAllText(path));
        return Task.CompletedTask;
    });

    [Fact]
    public void The_processes_working_in_a_folder_are_found_and_ended()
    {
        // On other systems the test returns early and counts as passed.
        if (!OperatingSystem.IsLinux())
        {
            return;
        }

        var folder = Directory.CreateTempSubdirectory("graft-holders-").FullName;
        // The sleep process is started with its working directory in the folder, which is what
        // makes it a holder of that folder.
        using var sleeper = Process.Start(new ProcessStartInfo("sleep", "60") { WorkingDirectory = folder })!;
        try
        {
            var holder = Assert.Single(AgentFolderHolders.Find(folder), h => h.Id == sleeper.Id);
            Assert.Equal("sleep", holder.Name);
            // A path that does not exist must not report the process.
            Assert.DoesNotContain(AgentFolderHolders.Find(Path.GetTempPath() + "graft-nothing"), h => h.Id == sleeper.Id);

            // End is expected to make the process exit within 5 seconds.
            AgentFolderHolders.End([holder]);
            Assert.True(sleeper.WaitForExit(5000));
        }
        finally
        {
            // If End did not stop it, the process is killed here so the folder can be deleted.
            if (!sleeper.HasExited)
            {
                sleeper.Kill();
            }

            Directory.Delete(folder, recursive: true);
        }
    }

    private static void WriteTask(string board, string id, string status, string body)
    {
        Directory.CreateDirectory(Path.Combine(board, id));
        File.WriteAllText(Path.Combine(board, id, AgentTask.TaskFileName), $"---\nstatus: {status}\n---\n{body}");
    }
}
