/*
 * Runs the main window headlessly as Program.CreateMainStartup builds it, with a repository opened
 * through Workspace when a test needs one. Tests reach dialogs as windows owned by the main
 * window. They press buttons by the key their label shows, and they poll with WaitAsync, which
 * pumps the UI dispatcher. Outside programs are steered through environment variables (SHELL,
 * TERMINAL and PATH) toward shell scripts that record what they were given, and each variable is
 * set back afterwards. Persisted results are read back through UserSettingsStore or git, and a
 * restart is imitated by building a second provider as Program does.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Graft.Application.Settings;
using Graft.Application.Workspaces;
using Graft.Core.Git.Tests;
using Graft.Gui.Services;
using Graft.Gui.Themes;
using Graft.Gui.Updates;
using Graft.Gui.ViewModels;
using Graft.Gui.Views;
using Iciclecreek.Terminal;
using Microsoft.Extensions.DependencyInjection;

namespace Graft.Gui.Tests;

/// <summary>
/// Issue 18's jobs from the main window as Program composes it: the settings window and its
/// sections, the git journal, about, licence and updates, the command palette, the terminal
/// panel, themes, the tray and the single instance.
/// </summary>
public class SettingsAndToolsTests
{
    [Fact]
    public Task SettingsSectionsSaveEachChangeAndTheNextStartKeepsThem() => GuiHost.Run(async () =>
    {
        using var repo = Repo();
        await using var services = GuiHost.NewServices();
        var (window, startup) = await OpenAsync(services, repo);
        var store = services.GetRequiredService<UserSettingsStore>();

        // The settings window opens as an owned window; Owned pumps the dispatcher so that it is
        // already in OwnedWindows.
        window.Shell.OpenSettingsCommand.Execute(null);
        var settingsWindow = Owned<SettingsWindow>(window);
        var settings = Assert.IsType<SettingsViewModel>(settingsWindow.DataContext);
        // The settings window opens on its General section.
        Assert.True(settings.IsGeneral);

        // General: scale, theme, language, a font tried, close to tray.
        settings.ScaleIndex = 3;
        // The main window is drawn at the chosen scale at once.
        Dispatcher.UIThread.RunJobs();
        // The back button is found by its bound command. M11 of its transform to the window is the
        // horizontal scale, expected to be 1.25 for ScaleIndex 3.
        var back = window.GetVisualDescendants().OfType<Button>().First(b => b.Command == window.Shell.BackCommand);
        Assert.Equal(1.25, back.TransformToVisual(window)!.Value.M11, 3);
        settings.Themes.SelectedItem = settings.Themes.Items.Single(t => t.Id == "dark");
        settings.Language = settings.Languages.Single(l => l.Code == "ru");
        // The last mono font is tried, and the app-wide resource changes at once, before anything
        // is saved.
        settings.Fonts!.MonoFont = settings.Fonts.MonoFonts[^1];
        Assert.Equal(settings.Fonts.MonoFonts[^1], Avalonia.Application.Current!.Resources[FontTrialViewModel.MonoResource]?.ToString());
        // The value is flipped rather than set, so the saved value differs from the start whatever
        // it was, and it is remembered for the check at the end.
        settings.CloseToTray = !settings.CloseToTray;
        var closesToTray = settings.CloseToTray;

        // Git: the installations found, a path chosen by hand and checked.
        settings.SectionIndex = 2;
        // The git installations are found asynchronously after the Git section opens.
        await WaitAsync(() => settings.GitInstances.Count > 0);
        // A path that does not exist must set ManualGitFailed.
        settings.ManualGitPath = Path.Combine(repo.Root, "no-git");
        await settings.UseManualGitCommand.ExecuteAsync();
        Assert.True(settings.ManualGitFailed);
        var git = Path.Combine(repo.Root, "git");
        // A symbolic link named git to a found installation gives a valid executable at a path of
        // the test's own choosing, which is then expected in the store.
        File.CreateSymbolicLink(git, settings.GitInstances[0].Path);
        settings.ManualGitPath = git;
        await settings.UseManualGitCommand.ExecuteAsync();
        Assert.False(settings.ManualGitFailed);
        Assert.Equal(git, store.Load().GitExecutablePath);

        // LFS: the fetch filter of the open repository saved; pull and prune.
        settings.SectionIndex = 3;
        // Saving needs the repository to be detected first, so the test waits for both conditions.
        await WaitAsync(() => settings.Lfs!.HasRepository && settings.Lfs.SaveCommand.CanExecute(null));
        settings.Lfs!.IncludeText = "Content/**";
        await settings.Lfs.SaveCommand.ExecuteAsync();
        // The include filter is written to the repository's git config as lfs.fetchinclude.
        Assert.Equal("Content/**", repo.Git("config", "lfs.fetchinclude").Trim());
        // Pull and prune only have to end without an error message; Message is passed as the
        // failure text.
        await settings.Lfs.PullCommand.ExecuteAsync();
        Assert.False(settings.Lfs.MessageIsError, settings.Lfs.Message);
        await settings.Lfs.ShowPruneCommand.ExecuteAsync();
        // Pruning takes three steps (show, request, confirm), and only the confirm runs it.
        settings.Lfs.RequestPruneCommand.Execute(null);
        await settings.Lfs.ConfirmPruneCommand.ExecuteAsync();
        Assert.False(settings.Lfs.MessageIsError, settings.Lfs.Message);

        // Modules: the built-ins listed, one off and on again, a folder added and removed, no catalog.
        settings.SectionIndex = 4;
        var modules = settings.Modules!;
        Assert.Contains(modules.Official, m => m.Module.Id == "unreal");
        // Single requires exactly one official module other than unreal.
        var agents = modules.Official.Single(m => m.Module.Id != "unreal");
        // Toggling IsEnabled saves at once: turning it off adds the id to DisabledModules, and
        // turning it on again empties that list.
        agents.IsEnabled = false;
        Assert.Contains(agents.Module.Id, store.Load().DisabledModules);
        modules.Official.Single(m => m.Module.Id == agents.Module.Id).IsEnabled = true;
        Assert.Empty(store.Load().DisabledModules);
        var folder = Directory.CreateTempSubdirectory("graft-module-").FullName;
        // With "sdk" given as a string, adding fails and sets MessageIsError; the second file
        // gives it as a number and is accepted.
        File.WriteAllText(Path.Combine(folder, "module.json"), """{ "sdk": "1", "id": "sample" }""");
        modules.NewPath = folder;
        modules.AddCommand.Execute(null);
        modules.ConfirmAddCommand.Execute(null);
        Assert.True(modules.MessageIsError);
        File.WriteAllText(Path.Combine(folder, "module.json"), """{ "sdk": 1, "id": "sample" }""");
        modules.AddCommand.Execute(null);
        modules.ConfirmAddCommand.Execute(null);
        Assert.Equal("sample", Assert.Single(modules.Own).Module.Id);
        Assert.Equal(folder, Assert.Single(store.Load().CustomModules));
        // Removing the module clears both the Own list and the saved folder.
        modules.Own[0].RemoveCommand.Execute(null);
        Assert.Empty(modules.Own);
        Assert.Empty(store.Load().CustomModules);
        // Without a catalog the text shows the not-configured key and refreshing is disabled.
        Assert.Equal("Modules.CatalogNotConfigured", modules.CatalogText);
        Assert.False(modules.RefreshCatalogCommand.CanExecute(null));

        // Shortcuts, Advanced (the update feed), Debug (the diagnostic log level), About.
        settings.SectionIndex = 5;
        Assert.NotEmpty(settings.Shortcuts);
        settings.SectionIndex = 6;
        // Section 6 holds the update feed address.
        settings.Updates!.FeedUrl = "https://feed.example.invalid/graft/";
        settings.SectionIndex = 7;
        // Diagnostic mode is saved as the Trace log level, as the checks after closing show.
        settings.DiagnosticMode = true;
        settings.SectionIndex = SettingsViewModel.AboutSection;
        // Jobs are run so that AboutView is realized before Shown checks whether it is visible.
        Dispatcher.UIThread.RunJobs();
        Assert.True(Shown<AboutView>(settingsWindow));
        settingsWindow.Close();
        window.Close();
        // Every window is closed and startup.Closed runs before the store is read back.
        startup.Closed();

        // The next start reads every change back.
        var saved = store.Load();
        Assert.Equal(1.25, saved.UiScale);
        Assert.Equal("dark", saved.Theme);
        Assert.Equal("ru", saved.Language);
        Assert.Equal(closesToTray, saved.CloseToTray);
        Assert.Equal("https://feed.example.invalid/graft/", saved.Updates.FeedUrl);
        Assert.Equal(Microsoft.Extensions.Logging.LogLevel.Trace, saved.Logging.MinimumLevel);
        // A fresh logging configuration reads the saved settings, so Trace here shows the next
        // start picks up diagnostic mode.
        var next = Graft.Logging.GraftLogging.Configure(new ServiceCollection(), "gui", []);
        Assert.Equal(Microsoft.Extensions.Logging.LogLevel.Trace, next.Selection.Level);
        // Localizer.Current is static, so the language is put back to en for the tests that
        // follow.
        Graft.Gui.Localization.Localizer.Current.SetLanguage("en");
    });

    [Fact]
    public Task GitJournalFiltersByRepositoryShowsBackgroundReadsAndCopiesALine() => GuiHost.Run(async () =>
    {
        using var first = Repo();
        using var second = Repo();
        await using var services = GuiHost.NewServices();
        var (window, startup) = await OpenAsync(services, first);
        // The second repository is opened through Workspace directly, so it becomes active without
        // using the window.
        await services.GetRequiredService<Workspace>().OpenAsync(second.WorkTree, default);
        var ran = services.GetRequiredService<Graft.Application.Journal.GitJournal>();
        // The test waits until the second repository has entries both with and without
        // IsBackgroundRead, so the filter has something to hide and then show.
        await WaitAsync(() => ran.Snapshot().Where(e => e.Repository == second.WorkTree).Select(e => e.IsBackgroundRead).Distinct().Count() == 2);

        window.OpenJournal();
        var journalWindow = Owned<GitJournalWindow>(window);
        var journal = Assert.IsType<GitJournalViewModel>(journalWindow.DataContext);
        Assert.Contains(journal.Repositories, r => r.Path == first.WorkTree);
        // Choosing a repository limits the entries to that repository. Background reads stay
        // hidden until ShowBackgroundReads is turned on.
        journal.SelectedRepository = journal.Repositories.Single(r => r.Path == second.WorkTree);
        Assert.NotEmpty(journal.Entries);
        Assert.All(journal.Entries, e => Assert.Equal(second.WorkTree, e.RepositoryPath));
        Assert.DoesNotContain(journal.Entries, e => e.Entry.IsBackgroundRead);
        var foreground = journal.Entries.Count;
        journal.ShowBackgroundReads = true;
        Assert.True(journal.Entries.Count > foreground);

        // The single list's first entry is selected, and the copy button is pressed by raising its
        // click event.
        var list = journalWindow.GetVisualDescendants().OfType<ListBox>().Single();
        list.SelectedItems!.Add(journal.Entries[0]);
        Button(journalWindow, "Journal.Copy").RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
        // The clipboard is written asynchronously, so the test polls for the text.
        await WaitAsync(() => ClipboardText(journalWindow) == journal.Entries[0].Text);
        journalWindow.Close();
        window.Close();
        startup.Closed();
    });

    [Fact]
    public Task AboutWindowShowsTheVersionCopiesDetailsAndOpensTheLogAndDataFolders() => GuiHost.Run(async () =>
    {
        await using var services = GuiHost.NewServices();
        var (window, startup) = await OpenAsync(services, null);
        // The recording opener puts its folder first on PATH, so xdg-open resolves to its script
        // until it is disposed.
        using var opener = new FakeOpener();

        window.Shell.OpenAboutCommand.Execute(null);
        var aboutWindow = Owned<AboutWindow>(window);
        var about = Assert.IsType<AboutViewModel>(aboutWindow.DataContext);
        Assert.False(string.IsNullOrWhiteSpace(about.Version));
        Assert.Contains("Avalonia", about.Notices);
        // The version details are shown in selectable text.
        Assert.True(Shown<SelectableTextBlock>(aboutWindow));

        Button(aboutWindow, "About.CopyDetails").RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
        await WaitAsync(() => about.Copied);
        Assert.Equal(about.Details, ClipboardText(aboutWindow));
        Button(aboutWindow, "About.LogFolder").RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
        Button(aboutWindow, "About.DataFolder").RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
        // The two buttons open the log folder and then the data folder, in that order.
        await WaitAsync(() => opener.Opened.Count == 2);
        Assert.Equal([about.LogDirectory, Environment.GetEnvironmentVariable("GRAFT_DATA_DIR")], opener.Opened);
        aboutWindow.Close();
        window.Close();
        startup.Closed();
    });

    [Fact]
    public Task LicenceWindowSaysTheLicenceIsNotEnforcedAndItsActionsAnswerAsTheManagerDoes() => GuiHost.Run(async () =>
    {
        await using var services = GuiHost.NewServices();
        var (window, startup) = await OpenAsync(services, null);
        // The licence manager reports that the licence is not enforced.
        Assert.False(services.GetRequiredService<Graft.Application.Licensing.LicenseManager>().IsEnforced);

        // The licence window is opened through the palette by querying its title key and running
        // the match.
        window.Shell.Palette.OpenCommand.Execute(null);
        window.Shell.Palette.Query = "License.Title";
        window.Shell.Palette.RunCommand.Execute(null);
        var licenseWindow = Owned<LicenseWindow>(window);
        var license = Assert.IsType<LicenseViewModel>(licenseWindow.DataContext);
        Assert.Equal("License.NotEnforced", license.StatusText);
        Assert.True(license.IsFull);

        // Activation reports NotConfigured and leaves the typed key in place; trial and deactivate
        // stay disabled.
        license.Key = "abcd-1234";
        await license.ActivateCommand.ExecuteAsync();
        Assert.Equal("License.Problem.NotConfigured", license.Message);
        Assert.Equal("abcd-1234", license.Key);
        Assert.False(license.TrialCommand.CanExecute(null));
        Assert.False(license.DeactivateCommand.CanExecute(null));
        licenseWindow.Close();
        window.Close();
        startup.Closed();
    });

    [Fact]
    public Task UpdatesSaveTheFeedAndACheckAnswersThatVelopackDidNotInstallTheProgram() => GuiHost.Run(async () =>
    {
        await using var services = GuiHost.NewServices();
        var (window, startup) = await OpenAsync(services, null);
        var updates = window.ViewModel!.Updates!;
        // The automatic checks were scheduled when the window opened.
        Assert.NotNull(typeof(UpdatesViewModel).GetField("_timer", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(updates));

        // The feed is padded with spaces, and the store is expected to hold the trimmed value.
        updates.FeedUrl = "  " + Directory.CreateTempSubdirectory("graft-feed-").FullName + " ";
        Assert.Equal(updates.FeedUrl.Trim(), services.GetRequiredService<UserSettingsStore>().Load().Updates.FeedUrl);
        // The command is disabled, so CheckAsync is called directly; its answer is NotInstalled.
        Assert.False(updates.CheckCommand.CanExecute(null));
        await updates.CheckAsync();
        Assert.Equal(UpdateState.NotInstalled, updates.State);

        window.Shell.OpenAboutCommand.Execute(null);
        var aboutWindow = Owned<AboutWindow>(window);
        // The About window shows the same update state text, visibly.
        Assert.Contains(aboutWindow.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Updates.NotInstalled" && t.IsEffectivelyVisible);
        aboutWindow.Close();
        window.Close();
        startup.Closed();
    });

    [Fact]
    public Task CommandPaletteOpensByItsShortcutFiltersRunsACommandAndSwitchesBranch() => GuiHost.Run(async () =>
    {
        using var repo = Repo();
        repo.Git("branch", "feature");
        await using var services = GuiHost.NewServices();
        var (window, startup) = await OpenAsync(services, repo);
        var palette = window.Shell.Palette;
        // The test waits until the branch list holds both branches, so the switch command has a
        // target.
        await WaitAsync(() => window.ViewModel!.Branches.LocalBranches.Count == 2);

        // Ctrl+P, sent through headless key input, opens the palette.
        window.KeyPress(Key.P, RawInputModifiers.Control, PhysicalKey.P, "p");
        Assert.True(palette.IsOpen);
        var all = palette.Items.Count;
        // A query narrows the items. Running the top match navigates to history and closes the
        // palette.
        palette.Query = "history";
        Assert.True(palette.Items.Count < all);
        palette.RunCommand.Execute(null);
        Assert.False(palette.IsOpen);
        Assert.True(window.Shell.IsHistory);

        window.KeyPress(Key.P, RawInputModifiers.Control, PhysicalKey.P, "p");
        palette.Query = "switch";
        palette.RunCommand.Execute(null);
        // The branch switch is confirmed through git itself, polled because it runs in the
        // background.
        await WaitAsync(() => repo.Git("branch", "--show-current").Trim() == "feature");
        window.Close();
        startup.Closed();
    });

    [Fact]
    public Task TerminalPanelRunsTheShellInTheRepositoryRestartsOnARepositoryChangeAndCloses() => GuiHost.Run(async () =>
    {
        using var first = Repo();
        using var second = Repo();
        // The user's own shell reads its profile; the plain POSIX shell keeps the run to the repository.
        var userShell = Environment.GetEnvironmentVariable("SHELL");
        Environment.SetEnvironmentVariable("SHELL", "/bin/sh");
        await using var services = GuiHost.NewServices();
        var (window, startup) = await OpenAsync(services, first);
        Environment.SetEnvironmentVariable("SHELL", userShell);
        var terminal = window.ViewModel!.Terminal!;

        window.Shell.ToggleConsoleCommand.Execute(null);
        // IsLive is awaited because the shell process starts asynchronously.
        await WaitAsync(() => window.GetVisualDescendants().OfType<TerminalControl>().Any(c => c.IsLive));
        var control = window.GetVisualDescendants().OfType<TerminalControl>().Single();
        Assert.True(Shown<TerminalPanel>(window));
        // The screen is polled until the output of pwd shows the first work tree.
        await control.SendInputAsync("pwd\n");
        await control.SendInputAsync("echo hi; pwd\n");
        await WaitAsync(() => Screen(control).Contains(first.WorkTree));

        // Opening the second repository must restart the terminal in the new folder, so the test
        // waits for both Directory and IsLive.
        await services.GetRequiredService<Workspace>().OpenAsync(second.WorkTree, default);
        await WaitAsync(() => terminal.Directory == second.WorkTree && control.IsLive);
        await control.SendInputAsync("pwd\n");
        await WaitAsync(() => Screen(control).Contains(second.WorkTree));

        // The external terminal and the folder opener, each in the repository folder.
        using var opener = new FakeOpener();
        // The script writes its working folder to the marker file. TERMINAL points at it only
        // inside the try block and is set back in finally.
        var marker = Path.Combine(opener.Folder, "terminal");
        var script = Path.Combine(opener.Folder, "term");
        File.WriteAllText(script, $"#!/bin/sh\npwd > '{marker}'\n");
        // The mode bits give the owner read, write and execute and everyone else read and execute,
        // so the script can run.
        File.SetUnixFileMode(script, (UnixFileMode)0b111_101_101);
        var previous = Environment.GetEnvironmentVariable("TERMINAL");
        Environment.SetEnvironmentVariable("TERMINAL", script);
        try
        {
            terminal.OpenExternalCommand.Execute(null);
            await WaitAsync(() => File.Exists(marker) && File.ReadAllText(marker).Trim() == second.WorkTree);
        }
        finally
        {
            Environment.SetEnvironmentVariable("TERMINAL", previous);
        }
        // The folder opener runs xdg-open, which the recording script answers through PATH.
        window.Shell.OpenRepositoryFolderCommand.Execute(null);
        await WaitAsync(() => opener.Opened.Count == 1);
        Assert.Equal(second.WorkTree, opener.Opened[0]);

        // Closing hides the panel. After the window closes the shell ends, and the last wait
        // checks that.
        terminal.CloseCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        Assert.False(Shown<TerminalPanel>(window));
        window.Close();
        startup.Closed();
        await WaitAsync(() => !control.IsLive);
    });

    [Fact]
    public Task ThemesSwitchAndStayTheTrayKeepsTheWindowAndASecondStartBringsItForward() => GuiHost.Run(async () =>
    {
        await using var services = GuiHost.NewServices();
        // The data folder is kept so it can be set again before the second provider is built,
        // which then reads the same folder.
        var dataDirectory = Environment.GetEnvironmentVariable("GRAFT_DATA_DIR")!;
        // The theme is applied before the window opens, so Brush.Bg already resolves under the
        // light theme.
        services.GetRequiredService<AvaloniaThemeApplier>().Apply();
        var (window, startup) = await OpenAsync(services, null);
        var themes = window.Shell.Themes;
        var app = Avalonia.Application.Current!;
        Assert.True(app.TryFindResource("Brush.Bg", out var light));

        themes.SelectedItem = themes.Items.Single(t => t.Id == "dark");
        Assert.Equal(Avalonia.Styling.ThemeVariant.Dark, app.RequestedThemeVariant);
        Assert.True(app.TryFindResource("Brush.Bg", out var dark));
        Assert.NotEqual(light?.ToString(), dark?.ToString());
        Environment.SetEnvironmentVariable("GRAFT_DATA_DIR", dataDirectory);
        var nextStart = new ServiceCollection();
        Program.ConfigureServices(nextStart, Graft.Logging.GraftLogging.Configure(nextStart, "gui", []));
        // A provider built as a next start must report dark as the current theme.
        await using (var next = nextStart.BuildServiceProvider())
        {
            Assert.Equal("dark", next.GetRequiredService<ThemeService>().Current.Id);
        }
        themes.SelectedItem = themes.Items.Single(t => t.Id == "light");
        Assert.Equal(Avalonia.Styling.ThemeVariant.Light, app.RequestedThemeVariant);

        // Closing to the tray hides the window; a second start of the same program and data folder
        // finds the first and brings the window forward.
        TrayPresence.Attach(app, window);
        var store = services.GetRequiredService<UserSettingsStore>();
        store.Save(store.Load() with { CloseToTray = true });
        // The platform's close request (the title bar's close button), which is not a programmatic close.
        var closing = (Func<WindowCloseReason, bool>)typeof(IWindowImpl).GetProperty("Closing",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)!
            .GetValue(window.PlatformImpl)!;
        Assert.True(closing(WindowCloseReason.WindowClosing));
        Dispatcher.UIThread.RunJobs();
        Assert.False(window.IsVisible);
        // The first acquire on this program path and data folder succeeds, and Listen posts
        // Restore to the UI thread. The second acquire returns null, and the window becoming
        // visible again shows that it reached the listener.
        using var instance = Assert.IsType<SingleInstance>(SingleInstance.TryAcquire("/opt/graft/graft-gui", dataDirectory));
        instance.Listen(() => Dispatcher.UIThread.Post(window.Restore));
        Assert.Null(SingleInstance.TryAcquire("/opt/graft/graft-gui", dataDirectory));
        await WaitAsync(() => window.IsVisible);
        // Exit hides the window even though CloseToTray is still on.
        window.Exit();
        Assert.False(window.IsVisible);
        startup.Closed();
    });

    /// <summary>
    /// This Repo commits a.txt on top of TempRepo's start.
    /// </summary>
    private static TempRepo Repo()
    {
        var repo = new TempRepo();
        repo.Commit("a.txt", "one\n", "first");
        return repo;
    }

    /// <summary>Starts the main window as Program does and opens the repository in it.</summary>
    private static async Task<(MainWindow Window, AppStartup Startup)> OpenAsync(ServiceProvider services, TempRepo? repo)
    {
        // The window is opened before awaiting startup.Opened, and the repository is opened only
        // after that. Opened is asserted as the status.
        var startup = Program.CreateMainStartup(services);
        var window = Assert.IsType<MainWindow>(startup.Window);
        window.Show();
        await startup.Opened();
        if (repo is not null)
        {
            Assert.Equal(WorkspaceOpenStatus.Opened, (await services.GetRequiredService<Workspace>().OpenAsync(repo.WorkTree, default)).Status);
        }
        Dispatcher.UIThread.RunJobs();
        return (window, startup);
    }

    /// <summary>
    /// The last owned window of the type is taken, which is the one opened most recently.
    /// </summary>
    private static T Owned<T>(Window owner) where T : Window
    {
        Dispatcher.UIThread.RunJobs();
        return owner.OwnedWindows.OfType<T>().Last();
    }

    private static async Task WaitAsync(Func<bool> condition)
    {
        // 200 rounds of 25 ms make about five seconds. One more RunJobs before the final check
        // lets posted work settle.
        for (var i = 0; i < 200 && !condition(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(25);
        }
        Dispatcher.UIThread.RunJobs();
        Assert.True(condition());
    }

    /// <summary>
    /// Matches the first button whose content, or any text block inside it, equals the given key.
    /// </summary>
    private static Button Button(Window window, string key) =>
        window.GetVisualDescendants().OfType<Button>().First(b =>
            b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == key) || Equals(b.Content, key));

    /// <summary>
    /// Blocks on the asynchronous clipboard read so the helper can be used inside conditions.
    /// </summary>
    private static string? ClipboardText(TopLevel top) =>
        top.Clipboard!.TryGetTextAsync().GetAwaiter().GetResult();

    /// <summary>
    /// The screen text is the concatenation of every rendered text block in the control.
    /// </summary>
    private static string Screen(TerminalControl control) =>
        string.Concat(control.GetVisualDescendants().OfType<SelectableTextBlock>().Select(t => t.Text));

    /// <summary>Stands in for the desktop's opener (<c>xdg-open</c>) on PATH and records what it was given.</summary>
    private sealed class FakeOpener : IDisposable
    {
        /// <summary>
        /// PATH is captured when the opener is made, and Dispose puts it back.
        /// </summary>
        private readonly string? _path = Environment.GetEnvironmentVariable("PATH");
        private readonly string _log;

        public FakeOpener()
        {
            Folder = Directory.CreateTempSubdirectory("graft-opener-").FullName;
            _log = Path.Combine(Folder, "opened");
            var script = Path.Combine(Folder, "xdg-open");
            // The script appends its first argument as one line to the log. The mode bits below
            // make it executable.
            File.WriteAllText(script, $"#!/bin/sh\nprintf '%s\\n' \"$1\" >> '{_log}'\n");
            File.SetUnixFileMode(script, (UnixFileMode)0b111_101_101);
            Environment.SetEnvironmentVariable("PATH", Folder + ":" + _path);
        }

        public string Folder { get; }

        /// <summary>
        /// The log is read again on every access, and the list is empty before anything has been
        /// opened.
        /// </summary>
        public List<string> Opened => File.Exists(_log) ? [.. File.ReadAllLines(_log)] : [];

        public void Dispose() => Environment.SetEnvironmentVariable("PATH", _path);
    }

    /// <summary>
    /// True when any descendant of the type is effectively visible, so hidden instances do not
    /// count.
    /// </summary>
    private static bool Shown<T>(Window window) where T : Control =>
        window.GetVisualDescendants().OfType<T>().Any(v => v.IsEffectivelyVisible);
}
