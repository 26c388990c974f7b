/*
 * Opens the main window the way the program starts it, against a temporary repository, and checks
 * which page shows at each step. The welcome page shows until the workspace opens a repository.
 * The test then picks each built-in section in turn and checks that its view is drawn, moves to
 * the first module section, and walks the section history back and forth with Alt+arrow keys.
 * After every change of state, posted UI work has to run before the visual tree is checked.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Headless;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Graft.Application.Workspaces;
using Graft.Core.Git.Tests;
using Graft.Gui.ViewModels;
using Graft.Gui.Views;
using Microsoft.Extensions.DependencyInjection;

namespace Graft.Gui.Tests;

public class MainWindowTests
{
    [Fact]
    public Task MainWindowOpensOnTheWelcomePageAndShowsEachSection() => GuiHost.Run(async () =>
    {
        // One commit, so the repository has a history for the history section to show.
        using var repo = new TempRepo();
        repo.Commit("a.txt", "one\n", "first");
        await using var services = GuiHost.NewServices();
        var startup = Program.CreateMainStartup(services);
        var window = Assert.IsType<MainWindow>(startup.Window);
        window.Show();
        // Waits for the startup to report the window open; the view model checks below rely on it.
        await startup.Opened();
        Dispatcher.UIThread.RunJobs();

        var main = services.GetRequiredService<MainWindowViewModel>();
        Assert.Same(main, window.DataContext);
        Assert.True(main.IsWelcomeVisible);
        Assert.True(Shown<WelcomeView>(window));

        // The workspace is opened through the service provider, not through the window, so the
        // welcome page must hide because of the workspace event alone.
        Assert.Equal(WorkspaceOpenStatus.Opened, (await services.GetRequiredService<Workspace>().OpenAsync(repo.WorkTree, default)).Status);
        Dispatcher.UIThread.RunJobs();
        Assert.False(main.IsWelcomeVisible);

        var sections = new (int Index, Func<bool> Visible)[]
        {
            (ShellViewModel.HistoryIndex, On<HistoryView>), (ShellViewModel.BranchesIndex, On<BranchesPage>),
            (ShellViewModel.StashIndex, On<StashView>), (ShellViewModel.PullRequestsIndex, On<PullRequestsView>),
            (ShellViewModel.PipelinesIndex, On<PipelinesPanel>), (ShellViewModel.LocksIndex, On<LocksView>),
            (ShellViewModel.ChangesIndex, On<CommitPanel>),
        };
        // Each section index is set on the shell and checked at once, so every check sees only the
        // section just picked.
        foreach (var (index, visible) in sections)
        {
            window.Shell.SelectedSectionIndex = index;
            Dispatcher.UIThread.RunJobs();
            Assert.True(visible(), $"section {index}");
        }

        // The module sections (the Agents module) follow the built-in ones.
        window.Shell.SelectedSectionIndex = ShellViewModel.BuiltInSectionCount;
        Dispatcher.UIThread.RunJobs();
        Assert.True(window.Shell.IsModuleSection);
        Assert.NotNull(window.Shell.ModuleSectionView);

        // Alt+← and Alt+→ walk the sections' history.
        window.KeyPress(Key.Left, RawInputModifiers.Alt, PhysicalKey.ArrowLeft, null);
        Dispatcher.UIThread.RunJobs();
        // The loop ends on the Changes section, so one step back from the module section lands on
        // CommitPanel again.
        Assert.True(On<CommitPanel>());
        window.KeyPress(Key.Right, RawInputModifiers.Alt, PhysicalKey.ArrowRight, null);
        Dispatcher.UIThread.RunJobs();
        Assert.True(window.Shell.IsModuleSection);

        window.Close();
        startup.Closed();

        bool On<T>() where T : Control => Shown<T>(window);
    });

    /// <summary>
    /// A view counts as shown only if it is effectively visible, so views that stay in the tree
    /// while hidden don't match.
    /// </summary>
    private static bool Shown<T>(Window window) where T : Control =>
        window.GetVisualDescendants().OfType<T>().Any(v => v.IsEffectivelyVisible);
}
