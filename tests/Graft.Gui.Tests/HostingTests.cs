/*
 * Drives the program's hosting features end to end: each test builds fresh services with
 * GuiHost.NewServices, adds accounts through AccountService with tokens the test server accepts,
 * seeds pull requests over the server's REST route, then works the view models and at times the
 * main window on the UI thread. HostedRepo builds a git repository whose origin is on the server,
 * Open shows the main window and opens that repository, and Until pumps queued UI work while
 * polling a condition. The server is a field, so each test has its own, and each test signs out or
 * removes the accounts it added before it ends.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Graft.Application.Settings;
using Graft.Core.Git.Tests;
using Graft.Gui.Mvvm;
using Graft.Gui.ViewModels;
using Graft.Gui.Views;
using Graft.Hosting.Accounts;
using Graft.Hosting.Providers;
using Graft.Modules.Unreal.Tests;
using Microsoft.Extensions.DependencyInjection;

using Graft.Tests;

namespace Graft.Gui.Tests;

/// <summary>
/// Accounts, clone sources, repository identity, pull requests and pipelines against
/// stubs/HostingServer (its build output on a free 127.0.0.1 port, with a folder of bare
/// repositories for real pull request heads) and the real Linux secret store (run under a session
/// bus with an unlocked gnome-keyring, as .ci/run does).
/// </summary>
public sealed class HostingTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance of the class for each fact, so every test gets its own server
    /// and git folder, released in Dispose.
    /// </summary>
    private readonly StandInServer _server = new();

    public void Dispose() => _server.Dispose();

    [Fact]
    public Task AccountsAreAddedWithATokenAndInTheBrowserListedAndSignedOut() => GuiHost.Run(async () =>
    {
        await using var services = GuiHost.NewServices();
        services.GetRequiredService<UserSettingsStore>().Update(s => s with { OAuthClientIds = new Dictionary<string, string> { ["127.0.0.1"] = "graft-test" } });
        var accounts = services.GetRequiredService<AccountsViewModel>();
        var codes = new List<string>();
        // Collects each device code as the view model shows it; codes[0] and codes[1] are matched
        // against the opened pages in sign-in order.
        accounts.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AccountsViewModel.DeviceCode) && accounts.DeviceCode is { } code)
                codes.Add(code);
        };

        // Provider index 0 gives alice a GitHub account and index 1 gives bob a GitLab one, as the
        // list asserted below expects.
        foreach (var (provider, token) in new[] { (0, "alice-1"), (1, "bob-1") })
        {
            accounts.OpenAddCommand.Execute(null);
            (accounts.ProviderIndex, accounts.ServerUrl, accounts.Token) = (provider, _server.Url, token);
            await accounts.AddCommand.ExecuteAsync();
        }

        // The page opener finds xdg-open on PATH: a recording one stands in, so no browser starts.
        var opened = Path.Combine(_server.GitRoot, "opened.txt");
        var bin = Directory.CreateDirectory(Path.Combine(_server.GitRoot, "bin")).FullName;
        // The script appends its first argument, the page address, to opened.txt.
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" >> '{opened}'\n");
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        // The recording opener goes first on PATH, so it is found before any real xdg-open; PATH
        // belongs to the whole process, so it is put back in the finally block.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            foreach (var provider in new[] { 0, 1 })
            {
                (accounts.ProviderIndex, accounts.ServerUrl) = (provider, _server.Url);
                await accounts.BrowserSignInCommand.ExecuteAsync();
                Assert.False(accounts.IsMessageError, accounts.Message);
            }

            // Waits for one opened line per browser sign-in.
            await Until(() => File.Exists(opened) && File.ReadAllLines(opened).Length == 2);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }

        // The GitHub sign-in opens /login/device and the GitLab one /oauth/device, each carrying
        // the code that sign-in showed.
        Assert.Equal([$"{_server.Url}/login/device?user_code={codes[0]}", $"{_server.Url}/oauth/device?user_code={codes[1]}"], File.ReadAllLines(opened));
        Assert.Null(accounts.DeviceCode);
        // The two token accounts come first, then the two browser sign-ins, which the server
        // reports as octocat.
        Assert.Equal(
            [("alice", HostingProviderKind.GitHub, AccountAuthKind.Pat), ("bob", HostingProviderKind.GitLab, AccountAuthKind.Pat),
             ("octocat", HostingProviderKind.GitHub, AccountAuthKind.OAuth), ("octocat", HostingProviderKind.GitLab, AccountAuthKind.OAuth)],
            accounts.Items.Select(i => (i.Login, i.Account.Provider, i.Account.Auth)));

        // A copy is iterated, because each sign-out takes its item out of Items.
        foreach (var item in accounts.Items.ToList())
            await item.SignOutCommand.ExecuteAsync();
        Assert.True(accounts.IsEmpty);
        // Checks the stored accounts as well as the view.
        Assert.Empty(services.GetRequiredService<AccountService>().List());
    });

    [Fact]
    public Task CloneSourcesListAnAccountsRepositoriesAndAPickFillsTheAddress() => GuiHost.Run(async () =>
    {
        await using var services = GuiHost.NewServices();
        var account = await AddAccount(services, HostingProviderKind.GitLab, "carol-1");
        // Each post creates a pull request on the server; together they give carol's account two
        // repositories.
        await Post("carol-1", "team/game", "tools", "main");
        await Post("carol-1", "team/tools", "x", "main");
        var welcome = services.GetRequiredService<WelcomeViewModel>();
        var sources = welcome.Sources!;

        welcome.ShowCloneCommand.Execute(null);
        Assert.True(sources.HasAccounts);
        // Choosing source 1 starts loading the account's repositories; the wait below ends once
        // both are in.
        sources.SourceIndex = 1;
        await Until(() => !sources.IsLoading && sources.Repositories.Count == 2);
        // The filter ignores case: "TOOLS" matches team/tools but not team/game.
        sources.Filter = "TOOLS";
        var tools = Assert.Single(sources.Repositories);
        sources.Selected = tools;
        Assert.Equal(_server.Url + "/team/tools.git", welcome.Url);

        // The token is kept in the session's secret store, which is not inside the data folder, so
        // the test removes the account itself.
        await services.GetRequiredService<AccountService>().RemoveAsync(account.Id, default);
    });

    [Fact]
    public Task RepositoryIdentityIsReadBoundToAnAccountFilledFromItAndSaved() => GuiHost.Run(async () =>
    {
        // Not bare: nothing is pushed, and pull requests wait until an account is bound.
        using var repo = HostedRepo(bare: false);
        await using var services = GuiHost.NewServices();
        var github = await AddAccount(services, HostingProviderKind.GitHub, "alice-1");
        var gitlab = await AddAccount(services, HostingProviderKind.GitLab, "bob-1");
        var (window, main, close) = await Open(services, repo);
        var pulls = main.PullRequests!;
        // The second lambda is added to the timeout message, to show why the wait failed.
        await Until(() => !pulls.IsLoading && pulls.NeedsAccount, () => (pulls.Problem, pulls.IsLoading, pulls.RepositoryText, main.Branches.CurrentBranchName));

        // The repository chip opens the identity flyout, which reads the repository's own values.
        var chip = window.GetVisualDescendants().OfType<Button>().Single(b => b.Name == "RepositoryChip");
        // Opening the flyout makes the identity view model read the repository's values.
        chip.Flyout!.ShowAt(chip);
        var identity = main.Identity!;
        // Three entries: one without an account, plus the two added accounts.
        await Until(() => identity.Accounts.Count == 3);
        // The name and email TempRepo configured, with the repository's own identity in use.
        Assert.Equal(("Test One", "one@example.invalid", true), (identity.Name, identity.Email, identity.UseOwnIdentity));
        Assert.Null(identity.Account!.Account);

        identity.Account = identity.Accounts.Single(a => a.Account?.Id == github.Id);
        // Fills the name from the GitHub account; the email is then overwritten before saving.
        identity.FillFromAccountCommand.Execute(null);
        identity.Email = "alice@example.invalid";
        await identity.SaveCommand.ExecuteAsync();

        // Each git call returns its output with a trailing newline, hence the joined expectation.
        Assert.Equal("alice\nalice@example.invalid\n", repo.Git("config", "user.name") + repo.Git("config", "user.email"));
        // Binding the account also connects the pull requests to it.
        await Until(() => pulls.IsConnected);
        Assert.Equal("alice", pulls.AccountLogin);
        close();
        foreach (var account in new[] { github, gitlab })
            await services.GetRequiredService<AccountService>().RemoveAsync(account.Id, default);
    });

    [Fact]
    public Task PullRequestsAreListedFilteredReadRepliedToAndCreated() => GuiHost.Run(async () =>
    {
        // Bare, so pushes reach the server's repository and pull requests carry their real head
        // and files.
        using var repo = HostedRepo(bare: true);
        await Post("bob-1", "team/game", "release", "main");
        await using var services = GuiHost.NewServices();
        // The branch listing is held back a second, so the branches load after the connection.
        var git = Path.Combine(_server.GitRoot, "slow-git");
        // Sleeps one second only for calls containing --sort=refname, the branch listing, then
        // runs the real git found under git's exec path.
        File.WriteAllText(git, $"#!/bin/sh\ncase \"$*\" in *--sort=refname*) sleep 1;; esac\nexec '{repo.Git("--exec-path").Trim()}/git' \"$@\"\n");
        File.SetUnixFileMode(git, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        services.GetRequiredService<UserSettingsStore>().Update(s => s with { GitExecutablePath = git });
        var account = await AddAccount(services, HostingProviderKind.GitHub, "alice-1");
        var (window, main, close) = await Open(services, repo);
        var pulls = main.PullRequests!;
        window.Shell.SelectedSectionIndex = ShellViewModel.PullRequestsIndex;
        // Runs queued UI work so the pull request view is built before its button is looked up.
        Dispatcher.UIThread.RunJobs();
        var compose = window.GetVisualDescendants().OfType<Button>().Single(b => b.Command == pulls.OpenComposerCommand);
        // "New pull request" is enabled once the branches are in, with no refresh of the list.
        await Until(() => pulls.IsConnected && pulls.OpenCount == 1 && compose.IsEffectivelyEnabled);

        // Two pull requests from feature: one into main, and a draft into release.
        foreach (var (target, title, draft) in new[] { ("main", "Hero answer", false), ("release", "Hero draft", true) })
        {
            pulls.OpenComposerCommand.Execute(null);
            // The head defaults to the checked-out branch.
            Assert.Equal("feature", pulls.NewHead);
            (pulls.NewBase, pulls.NewTitle, pulls.NewBody, pulls.NewDraft) = (target, title, "Answer is 43", draft);
            await pulls.CreateCommand.ExecuteAsync();
            Assert.Equal(title, pulls.SelectedPullRequest?.Title);
        }

        // Three open (bob's plus the two just created), two by alice, one of them a draft.
        Assert.Equal((3, 2, 1), (pulls.OpenCount, pulls.MineCount, pulls.DraftCount));
        pulls.FilterIndex = 1;
        // Filter 1 keeps alice's pull requests, the later one first; filter 2 keeps the draft.
        Assert.Equal(["Hero draft", "Hero answer"], pulls.Items.Select(p => p.Title));
        pulls.FilterIndex = 2;
        Assert.Equal("Hero draft", Assert.Single(pulls.Items).Title);
        pulls.FilterIndex = 0;

        pulls.SelectedPullRequest = pulls.Items.Single(p => p.Title == "Hero answer");
        Assert.Equal("Answer is 43", pulls.Description);
        // One file differs between main and feature: the asset, whose comparison cards must load.
        await Until(() => pulls.Files.Count == 1 && pulls.AssetCards != AssetDiffCards.Empty);
        Assert.Equal("Content/Hero.uasset", pulls.SelectedFile!.File.Path);
        Assert.True(pulls.IsAssetFile);

        Assert.Empty(pulls.Comments);
        pulls.Reply = "Looks right";
        await pulls.SendReplyCommand.ExecuteAsync();
        Assert.Equal("Looks right", Assert.Single(pulls.Comments).Body);
        // Sending clears the reply box.
        Assert.Equal(string.Empty, pulls.Reply);

        // A refresh while the details load, then detaching while it awaits the service, leaves
        // neither spinner on and raises the emptied counts.
        var raised = new List<string?>();
        pulls.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        pulls.SelectedPullRequest = pulls.Items.Single(p => p.Title == "Hero draft");
        // The refresh is started but not yet awaited; detaching happens while it waits on the
        // service.
        var refresh = pulls.RefreshAsync();
        pulls.Attach(null);
        await refresh;
        Assert.Equal((false, false), (pulls.IsLoading, pulls.IsLoadingDetails));
        Assert.Contains(nameof(pulls.OpenCount), raised);

        close();
        await services.GetRequiredService<AccountService>().RemoveAsync(account.Id, default);
    });

    [Fact]
    public Task PipelinesListRunsShowJobsAndFilteredLogsAndAreRerunAndCancelled() => GuiHost.Run(async () =>
    {
        using var repo = HostedRepo(bare: false);
        // One pull request each from feature and from release; the runs checked below are on those
        // two branches.
        await Post("alice-1", "team/game", "feature", "main");
        await Post("bob-1", "team/game", "release", "main");
        await using var services = GuiHost.NewServices();
        var account = await AddAccount(services, HostingProviderKind.GitHub, "alice-1");
        var (window, main, close) = await Open(services, repo);
        var pipelines = main.Pipelines!;
        // Without a Refresh: the list follows the current branch once the branches have loaded.
        await Until(() => !pipelines.IsLoading && pipelines.Runs.Count == 1);
        Assert.Equal("feature", Assert.Single(pipelines.Runs).Branch);
        // And after a checkout, the new branch's runs.
        var branches = services.GetRequiredService<BranchesViewModel>();
        // Checks out release through the branches view model, as the UI does.
        await branches.RequestSwitchAsync(branches.LocalBranches.Single(b => b.Name == "release"));
        await Until(() => !pipelines.IsLoading && pipelines.Runs is [{ Branch: "release" }]);
        // With all branches, both runs are listed.
        pipelines.AllBranches = true;
        await Until(() => pipelines.Runs.Count == 2);

        var run = pipelines.SelectedRun!;
        await Until(() => pipelines.Jobs.Count == 2 && pipelines.LogLines.Count > 0);
        // The selected run's jobs and log are shown beside the list.
        window.Shell.SelectedSectionIndex = ShellViewModel.PipelinesIndex;
        Dispatcher.UIThread.RunJobs();
        var view = window.GetVisualDescendants().OfType<PipelineView>().Single();
        Assert.True(view.IsEffectivelyVisible);
        // The view's first ListBox shows the selected run's two jobs.
        Assert.Equal(2, view.GetVisualDescendants().OfType<ListBox>().First().ItemCount);
        Assert.Equal("test", pipelines.SelectedJob!.Name);
        // The log filter ignores case: only "state: failed" matches "STATE".
        pipelines.LogQuery = "STATE";
        Assert.Equal("state: failed", Assert.Single(pipelines.LogLines).Text);

        // Each command changes the run's status, while the selection stays on the same run id.
        var steps = new (AsyncRelayCommand Command, PipelineStatus After)[]
        {
            (pipelines.RerunFailedCommand, PipelineStatus.Running), (pipelines.CancelCommand, PipelineStatus.Canceled),
            (pipelines.RerunAllCommand, PipelineStatus.Running),
        };
        foreach (var (command, after) in steps)
        {
            Assert.True(command.CanExecute(null));
            await command.ExecuteAsync();
            Assert.Equal((run.Run.Id, after), (pipelines.SelectedRun!.Run.Id, pipelines.SelectedRun.Run.Status));
        }

        close();
        await services.GetRequiredService<AccountService>().RemoveAsync(account.Id, default);
    });

    /// <summary>
    /// A repository whose origin is on the stand-in (team/game): main and release hold an asset,
    /// the checked-out feature branch changes it. With <paramref name="bare"/>, pushes go to the
    /// server's bare repository, so its pull requests carry their real head and files.
    /// </summary>
    private TempRepo HostedRepo(bool bare)
    {
        var repo = new TempRepo();
        // main holds the base package; release branches from it, and feature changes Answer to 43.
        File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(Path.Combine(repo.WorkTree, "Content")).FullName, "Hero.uasset"), TestPackages.Write());
        repo.Git("add", ".");
        repo.Git("commit", "-q", "-m", "hero");
        repo.Git("branch", "release");
        // Fetches go to the server's address; in the bare case only the push address moves to a
        // local folder.
        repo.Git("remote", "add", "origin", _server.Url + "/team/game.git");
        repo.Git("checkout", "-q", "-b", "feature");
        File.WriteAllBytes(Path.Combine(repo.WorkTree, "Content", "Hero.uasset"), TestPackages.Write(new TestPackages.Edits(Answer: 43)));
        repo.Git("commit", "-q", "-am", "answer");
        if (bare)
        {
            // The folder sits under the server's git root at the repository's path, team/game.git.
            var folder = Path.Combine(_server.GitRoot, "team", "game.git");
            repo.Git("init", "-q", "--bare", folder);
            repo.Git("remote", "set-url", "--push", "origin", folder);
            repo.Git("push", "-q", "origin", "main", "release", "feature");
        }

        return repo;
    }

    private static async Task<(MainWindow Window, MainWindowViewModel Main, Action Close)> Open(ServiceProvider services, TempRepo repo)
    {
        var startup = Program.CreateMainStartup(services);
        var window = Assert.IsType<MainWindow>(startup.Window);
        window.Show();
        // The window must finish opening before a repository is opened in it.
        await startup.Opened();
        var main = services.GetRequiredService<MainWindowViewModel>();
        await main.OpenPathAsync(repo.WorkTree);
        Assert.False(main.IsWelcomeVisible);
        // Closing hides the window and then runs the startup's close steps, in that order.
        return (window, main, () =>
        {
            window.Close();
            startup.Closed();
        });
    }

    private async Task<HostingAccount> AddAccount(ServiceProvider services, HostingProviderKind provider, string token)
    {
        var added = await services.GetRequiredService<AccountService>().AddAsync(new AddAccountRequest(provider, _server.Url, token, AccountAuthKind.Pat), default);
        // Returns the added account, or throws with the failure message.
        return added.Value ?? throw new InvalidOperationException(added.Failure?.Message);
    }

    /// <summary>Opens a pull request on the stand-in as the token's user (the repository comes into being with it).</summary>
    private async Task Post(string token, string repository, string head, string target)
    {
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // A GitHub-style route; the repository path is its owner/name, and @base escapes the C#
        // keyword.
        using var answer = await http.PostAsJsonAsync($"{_server.Url}/api/v3/repos/{repository}/pulls", new { title = head + " work", head, @base = target });
        answer.EnsureSuccessStatusCode();
    }

    /// <summary>Runs the UI's posted work until <paramref name="done"/> holds (15 s at most).</summary>
    private static async Task Until(Func<bool> done, Func<object?>? state = null)
    {
        // Checks every 25 ms and runs queued UI work each round, since the test itself runs on the
        // UI thread; a condition that already holds runs no jobs at all.
        for (var waited = Stopwatch.StartNew(); !done(); await Task.Delay(25))
        {
            Dispatcher.UIThread.RunJobs();
            // Fails after 15 seconds, adding the optional state to the message.
            Assert.True(waited.Elapsed < TimeSpan.FromSeconds(15), "timed out; " + state?.Invoke());
        }
    }
}
