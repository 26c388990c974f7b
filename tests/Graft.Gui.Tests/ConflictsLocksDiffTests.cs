/*
 * Drives the real GUI headlessly through GuiHost.Run against a TempRepo. Each test builds history
 * with git, opens the program through Program's startup, then acts on view models and checks both
 * their state and the repository. The conflict test merges a branch that clashes in a text file
 * and an asset. The locks test points LFS at a StandInServer under two user names. The diff test
 * goes through LaunchCommand and CreateDiffStartup, and runs the built graft-gui.dll for bad
 * arguments. Until pumps the dispatcher while polling, since git runs finish asynchronously.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Graft.Core.Git.Tests;
using Graft.Core.Merge;
using Graft.Gui.Launch;
using Graft.Gui.ViewModels;
using Graft.Gui.Views;
using Microsoft.Extensions.DependencyInjection;

using Graft.Tests;

using Graft.Modules.Unreal.Tests;
using Edits = Graft.Modules.Unreal.Tests.TestPackages.Edits;

namespace Graft.Gui.Tests;

/// <summary>
/// The conflict view (text and structural merge), the LFS locks tab against stubs/HostingServer and
/// the standalone diff window, each from graft-gui's start on a repository made for it.
/// </summary>
public sealed class ConflictsLocksDiffTests : IDisposable
{
    /// <summary>
    /// Relative to the work tree, the form that both git output and the change entries use.
    /// </summary>
    private const string Asset = "Content/BP_Test.uasset";
    private readonly TempRepo _repo = new();

    /// <summary>
    /// Keeps git from prompting on the terminal for credentials, so a refused request fails instead
    /// of waiting.
    /// </summary>
    public ConflictsLocksDiffTests() => Environment.SetEnvironmentVariable("GIT_TERMINAL_PROMPT", "0");

    public void Dispose() => _repo.Dispose();

    [Fact]
    public Task ConflictViewShowsCardsAndMarkersSavesTheMergeAndTakesAWholeFile() => GuiHost.Run(async () =>
    {
        _repo.Commit("notes.txt", "one\n", "base");
        CommitAsset(new(), "base asset");
        _repo.Git("checkout", "-q", "-b", "other");
        _repo.Commit("notes.txt", "theirs\n", "theirs");
        CommitAsset(new(Answer: 1, Greeting: "theirs"), "theirs asset");
        _repo.Git("checkout", "-q", "main");
        _repo.Commit("notes.txt", "ours\n", "ours");
        CommitAsset(new(Answer: 2), "ours asset");
        // The merge stops with conflicts in both files, so a non-zero exit is allowed.
        _repo.GitAllowingFailure("merge", "-q", "other");

        var (window, main, close) = await OpenMainAsync();
        var changes = main.Changes;
        // The two conflicted entries are notes.txt and the asset.
        await Until(() => changes.Entries.Count(e => e.IsConflict) == 2);

        changes.SelectedEntry = changes.Entries.Single(e => e.Path == Asset);
        var conflict = changes.Conflict;
        await Until(() => conflict.IsStructured);
        Assert.True(changes.IsConflictView);
        Assert.True(Shown<ConflictView>(window));
        var card = Assert.Single(conflict.Cards);
        Assert.Contains("Answer", card.Key);
        // Answer in base, ours and theirs: the default package gives 42, ours wrote 2 and theirs
        // 1.
        Assert.Equal(("42", "2", "1"), (card.BaseSample, card.OurSample, card.TheirSample));
        // Saving stays disabled while the card has no chosen side.
        Assert.False(conflict.SaveMergeCommand.CanExecute(null));

        card.Side = 1; // theirs
        Assert.True(card.UsesTheirs);
        await Until(() => conflict.SaveMergeCommand.CanExecute(null));
        conflict.SaveMergeCommand.Execute(null);
        // Saving first opens a confirmation; ConfirmCommand writes the merge and the path stops
        // being unmerged.
        Assert.True(conflict.IsSaveConfirmOpen);
        await conflict.ConfirmCommand.ExecuteAsync();
        Assert.False(conflict.HasNotice, conflict.Notice);
        await Until(() => changes.Entries.Count(e => e.IsConflict) == 1);
        Assert.DoesNotContain(Asset, _repo.Git("diff", "--name-only", "--diff-filter=U"));
        // Answer comes from theirs by choice and Greeting from theirs as the only side that
        // changed it, so the result must equal theirs' package byte for byte.
        Assert.Equal(TestPackages.Write(new Edits(Answer: 1, Greeting: "theirs")), File.ReadAllBytes(Path.Combine(_repo.WorkTree, Asset)));

        changes.SelectedEntry = changes.Entries.Single(e => e.Path == "notes.txt");
        await Until(() => conflict.IsText && conflict.TextLines.Count > 0);
        // Git's conflict markers, labelled HEAD and the merged branch's name.
        Assert.Equal(["<<<<<<< HEAD", "ours", "=======", "theirs", ">>>>>>> other"], conflict.TextLines.Select(l => l.Text));
        Assert.All(conflict.TextLines, l => Assert.True(l.IsConflict));
        // Take-theirs only sets Pending; nothing is written until Confirm.
        conflict.TakeTheirsFileCommand.Execute(null);
        Assert.Equal(MergeSide.Theirs, conflict.Pending);
        await conflict.ConfirmCommand.ExecuteAsync();
        await Until(() => !changes.Entries.Any(e => e.IsConflict));
        Assert.Equal("theirs\n", File.ReadAllText(Path.Combine(_repo.WorkTree, "notes.txt")));
        // Empty output from --diff-filter=U means no path is left unmerged.
        Assert.Equal("", _repo.Git("diff", "--name-only", "--diff-filter=U"));
        close();
    });

    [Fact]
    public Task LocksTabListsLocksLocksUnlocksAndForceUnlocksWithThePromptAndFiltersTheTree() => GuiHost.Run(async () =>
    {
        using var server = new StandInServer();
        var url = server.Url;
        _repo.Commit("Content/Maps/Level.uasset", "level", "assets");
        _repo.Commit("Docs/readme.txt", "docs", "docs");
        _repo.Git("config", "lfs.url", Lfs(url, "bob"));
        _repo.Git("lfs", "lock", "Docs/readme.txt");
        _repo.Git("config", "lfs.url", Lfs(url, "alice"));

        var (window, main, close) = await OpenMainAsync();
        window.Shell.SelectedSectionIndex = ShellViewModel.LocksIndex;
        var locks = main.Locks;
        // One lock exists and the project tree has been built.
        await Until(() => locks.Rows.Count == 1 && locks.ProjectRows.Count > 0);
        Assert.True(Shown<LocksView>(window));
        var theirs = locks.Rows[0];
        Assert.Equal(("Docs/readme.txt", "bob", false), (theirs.Path, theirs.Owner, theirs.IsMine));

        // The project tree: assets only by default, folders expand, the filter narrows.
        Assert.True(locks.HasAssetFilter);
        // Assets only hides Docs, which holds only a text file.
        Assert.Equal(["Content"], locks.ProjectRows.Select(r => r.Path));
        locks.AssetsOnly = false;
        Assert.Equal(["Content", "Docs"], locks.ProjectRows.Select(r => r.Path));
        // Expanding Content adds its Maps folder as a row.
        locks.ProjectRows[0].ToggleCommand.Execute(null);
        Assert.Contains(locks.ProjectRows, r => r.Path == "Content/Maps");
        locks.ProjectFilter = "level";
        var level = Assert.Single(locks.ProjectRows, r => r.IsFile);
        Assert.Equal("Content/Maps/Level.uasset", level.Path);

        // The filtered file is locked; it then shows as mine both in the lock list and in the
        // tree.
        locks.SelectFiles([level]);
        await locks.LockCommand.ExecuteAsync();
        await Until(() => locks.Rows.Count == 2);
        Assert.True(locks.Rows.Single(r => r.Path == level.Path).IsMineLock);
        Assert.True(locks.ProjectRows.Single(r => r.Path == level.Path).IsLockedByMe);

        locks.SelectRows(locks.Rows.Where(r => r.Path == level.Path));
        await locks.UnlockCommand.ExecuteAsync();
        await Until(() => locks.Rows.Count == 1);

        // Someone else's lock: a plain unlock refuses, a force unlock asks first.
        locks.SelectRows(locks.Rows);
        // Unlocking another user's lock leaves it in place and sets a message.
        await locks.UnlockCommand.ExecuteAsync();
        Assert.Single(locks.Rows);
        Assert.True(locks.HasMessage);
        locks.RequestForceUnlockCommand.Execute(null);
        Assert.True(locks.IsForceConfirmOpen);
        locks.CancelForceUnlockCommand.Execute(null);
        Assert.Single(locks.Rows);
        locks.RequestForceUnlockCommand.Execute(null);
        await locks.ConfirmForceUnlockCommand.ExecuteAsync();
        await Until(() => locks.Rows.Count == 0);
        // The server itself reports that no locks remain.
        Assert.Equal(0, JsonDocument.Parse(_repo.Git("lfs", "locks", "--json")).RootElement.GetArrayLength());
        close();
    });

    [Fact]
    public Task DiffWindowShowsTextAndAssetDiffsAndBadArgumentsExitTwo() => GuiHost.Run(async () =>
    {
        _repo.Commit("notes.txt", "one\n", "first");
        CommitAsset(new(), "asset");
        CommitAsset(new(Answer: 7), "asset again");
        _repo.Write("notes.txt", "one\ntwo\n");

        await using var services = GuiHost.NewServices();
        var text = await OpenDiffAsync(services, "diff", "--repo", _repo.WorkTree, "--file", "notes.txt");
        // The second argument is the assert message, which shows the window's error if it fell
        // back to one.
        Assert.True(text.ShowTextDiff, text.ErrorMessage);
        Assert.Contains(text.DiffLines, l => l.IsAdded && l.Text == "+two");

        // The file is given as an absolute path inside the repository; base and head pick the two
        // asset commits.
        var asset = await OpenDiffAsync(services, "diff", "--repo", _repo.WorkTree, "--file", Path.Combine(_repo.WorkTree, Asset),
            "--base", "HEAD~1", "--head", "HEAD");
        Assert.True(asset.ShowAssetDiff, asset.ErrorMessage);
        Assert.NotEmpty(asset.Chips);

        // A path outside the repository ends as an error in the window.
        var outside = await OpenDiffAsync(services, "diff", "--repo", _repo.WorkTree, "--file", "/elsewhere/x.txt");
        Assert.True(outside.HasError);

        // The bad argument lists are: no --repo, --base without --head, and an unknown flag. Each
        // must exit with 2 and print the usage line on stderr.
        foreach (var bad in new[] { new[] { "diff", "--file", "a" }, ["diff", "--repo", "r", "--file", "a", "--base", "HEAD~1"], ["--bogus"] })
        {
            var (exit, error) = RunGui(bad);
            Assert.Equal(2, exit);
            Assert.Contains("graft-gui diff --repo <path> --file <path>", error);
        }
    });

    private static async Task<DiffWindowViewModel> OpenDiffAsync(ServiceProvider services, params string[] args)
    {
        // Parses the arguments as the program does and checks that diff mode was chosen.
        var command = LaunchCommand.Parse(args);
        Assert.Equal(LaunchMode.Diff, command.Mode);
        var startup = Program.CreateDiffStartup(services, command.Diff!);
        var window = Assert.IsType<DiffWindow>(startup.Window);
        window.Show();
        await startup.Opened();
        // Runs posted jobs so that templates are applied before the visual tree is searched.
        Dispatcher.UIThread.RunJobs();
        var viewModel = Assert.IsType<DiffWindowViewModel>(window.DataContext);
        // Lines and cards go through their templates, never shown as the record's own text.
        Assert.DoesNotContain(window.GetVisualDescendants().OfType<TextBlock>(), t => t.Text?.Contains("Item {") == true);
        window.Close();
        startup.Closed();
        return viewModel;
    }

    private static (int Exit, string Error) RunGui(string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardError = true, RedirectStandardOutput = true };
        // Starts the built GUI assembly from the test output folder, so the exit code comes from
        // the real entry point.
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "graft-gui.dll"));
        foreach (var arg in args)
        {
            start.ArgumentList.Add(arg);
        }

        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, error);
    }

    private async Task<(MainWindow Window, MainWindowViewModel Main, Action Close)> OpenMainAsync()
    {
        // Fresh services, and so a fresh data folder, for each open.
        var services = GuiHost.NewServices();
        var startup = Program.CreateMainStartup(services);
        var window = Assert.IsType<MainWindow>(startup.Window);
        window.Show();
        await startup.Opened();
        var main = services.GetRequiredService<MainWindowViewModel>();
        // If the welcome screen is still showing, opening failed, and Message says why.
        await main.OpenPathAsync(_repo.WorkTree);
        Assert.False(main.IsWelcomeVisible, main.Message);
        // Closing is handed back to the caller so the test can use the window until its end.
        return (window, main, () =>
        {
            window.Close();
            startup.Closed();
        });
    }

    /// <summary>Lets posted work and git runs go on until the condition holds (10 s at most).</summary>
    private static async Task Until(Func<bool> condition, [CallerArgumentExpression(nameof(condition))] string what = "")
    {
        // Polls every 25 ms, running dispatcher jobs between checks. The failure message is the
        // condition's own source text, taken through CallerArgumentExpression.
        for (var waited = 0; !condition(); waited += 25)
        {
            Assert.True(waited < 10_000, "timed out: " + what);
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(25);
        }
    }

    /// <summary>
    /// IsEffectivelyVisible excludes a view that exists but is hidden by a parent.
    /// </summary>
    private static bool Shown<T>(Window window) where T : Control =>
        window.GetVisualDescendants().OfType<T>().Any(v => v.IsEffectivelyVisible);

    private static string Lfs(string url, string user) =>
        url.Replace("http://", $"http://{user}:pw@", StringComparison.Ordinal) + "/team/game.git/info/lfs";

    private void CommitAsset(Edits edits, string message)
    {
        var full = Path.Combine(_repo.WorkTree, Asset);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        // The bytes are written directly because TempRepo.Write takes text.
        File.WriteAllBytes(full, TestPackages.Write(edits));
        _repo.Git("add", "--", Asset);
        _repo.Git("commit", "-q", "-m", message);
    }
}
