/*
 * Provides the setup the agents module tests share: a headless Avalonia application, a repository
 * holder that can raise its change event, a builder that collects the sections a module adds, and
 * a fixture that builds a real git repository and loads the agents module through a ModuleHost.
 * The fixture constructor works in a fixed order: it creates the repository, then reloads the
 * host, then asks the one active module to configure its UI, and only then takes the one section
 * it added. All UI work goes through one headless session that every fixture in the test process
 * shares.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Headless;
using Graft.Application.Modules;
using Graft.Application.Settings;
using Graft.Core.Formats;
using Graft.Core.Git;
using Graft.Sdk;
using Graft.Sdk.Ui;
using Microsoft.Extensions.Logging.Abstractions;

namespace Graft.Modules.Agents.Tests;

/// <summary>The application the headless session runs, with the theme the controls' templates come from.</summary>
public sealed class TestApp : Avalonia.Application
{
    public override void Initialize() => Styles.Add(new Avalonia.Themes.Fluent.FluentTheme());

    /// <summary>
    /// The headless session started with typeof(TestApp) builds the application through this static
    /// method.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>The repository the module is shown for.</summary>
internal sealed class TestGraftApp : IGraftApp
{
    public string? RepositoryPath { get; set; }

    public event EventHandler? RepositoryChanged;

    /// <summary>
    /// There is no hosting service, so code under test that reads Hosting sees null.
    /// </summary>
    public IGraftHosting? Hosting => null;

    /// <summary>
    /// Closing always reports success and changes nothing, including RepositoryPath.
    /// </summary>
    public Task<bool> CloseRepositoryAsync(string path, CancellationToken cancellationToken = default) => Task.FromResult(true);

    /// <summary>
    /// Tests call this after setting RepositoryPath to fire RepositoryChanged as the real
    /// application would.
    /// </summary>
    public void Raise() => RepositoryChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>Collects the sections a module adds.</summary>
internal sealed class TestUiBuilder(IGraftApp app) : IUiModuleBuilder
{
    public List<SectionContribution> Sections { get; } = [];

    public IGraftApp App => app;

    public void AddSection(SectionContribution section) => Sections.Add(section);
}

/// <summary>
/// A temporary data folder and a git repository with one commit, and the agents module configured
/// the way ModuleHost configures it, with the system shell as the sessions' shell.
/// </summary>
internal sealed class AgentsFixture : IDisposable
{
    /// <summary>
    /// The Lazy field starts the headless session on the first Ui call, and every later fixture and
    /// test in the process reuses that session.
    /// </summary>
    private static readonly Lazy<HeadlessUnitTestSession> _session = new(() => HeadlessUnitTestSession.StartNew(typeof(TestApp)));

    public AgentsFixture()
    {
        // The data folder and the repository both sit under Root, so Dispose removes both with a
        // single recursive delete.
        Root = Directory.CreateTempSubdirectory("graft-agents-").FullName;
        DataDirectory = Path.Combine(Root, "data");
        Repository = Path.Combine(Root, "repo");
        Directory.CreateDirectory(Repository);
        Git(Repository, "init", "-q", "-b", "main");
        File.WriteAllText(Path.Combine(Repository, "readme.md"), "hello\n");
        Git(Repository, "add", ".");
        // The commit identity is passed with -c, so the commit does not depend on any git identity
        // being configured on the machine.
        Git(Repository, "-c", "user.name=t", "-c", "user.email=t@example.com", "commit", "-q", "-m", "first");

        App = new TestGraftApp { RepositoryPath = Repository };
        var runner = new GitProcessRunner("git", NullLogger<GitProcessRunner>.Instance);
        // The sessions run /bin/sh, and the module gets an empty list as its last argument.
        var module = new AgentsModule(runner, DataDirectory, "/bin/sh", []);
        Host = new ModuleHost(new FormatRegistry([]), [module], DataDirectory,
            new UserSettingsStore(DataDirectory, NullLogger<UserSettingsStore>.Instance), NullLoggerFactory.Instance, App);
        // Reload must run before ActiveModules is read, and Single throws unless exactly one
        // module is active.
        Host.Reload();
        var ui = new TestUiBuilder(App);
        ((IGraftUiModule)Host.ActiveModules.Single().Module).ConfigureUi(ui);
        Section = ui.Sections.Single();
    }

    public string Root { get; }
    public string DataDirectory { get; }
    public string Repository { get; }
    public TestGraftApp App { get; }
    public ModuleHost Host { get; }
    public SectionContribution Section { get; }

    /// <summary>Runs on the headless UI thread, where the module's views live.</summary>
    public static Task Ui(Func<Task> action) => _session.Value.Dispatch(action, CancellationToken.None);

    /// <summary>The section's view model, as the section's view gets it.</summary>
    public AgentsViewModel CreateViewModel() => (AgentsViewModel)Section.CreateView().DataContext!;

    /// <summary>
    /// Each argument is added to ArgumentList separately, so no shell quoting is involved. A
    /// non-zero exit fails the test with git's stderr as the message, and on success standard
    /// output is returned.
    /// </summary>
    public static string Git(string folder, params string[] arguments)
    {
        var start = new ProcessStartInfo("git") { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments)
        {
            start.ArgumentList.Add(argument);
        }

        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, process.StandardError.ReadToEnd());
        return output;
    }

    /// <summary>
    /// The condition is checked before each 50 ms wait, so a condition that is already true returns
    /// at once. With the default 20 seconds, the loop gives up after roughly 400 polls and returns
    /// false rather than throwing.
    /// </summary>
    public static async Task<bool> WaitAsync(Func<bool> condition, int seconds = 20)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > until)
            {
                return false;
            }

            await Task.Delay(50);
        }

        return true;
    }

    /// <summary>
    /// Only IOException is caught. If files under Root are still held open, the folder is left
    /// behind and the test does not fail.
    /// </summary>
    public void Dispose()
    {
        try
        {
            Directory.Delete(Root, recursive: true);
        }
        catch (IOException)
        {
        }
    }
}
