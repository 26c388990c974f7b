/*
 * Runs the GUI executable from start to exit. It first answers Velopack's install and update
 * hooks, then parses the launch arguments. Help or bad arguments are printed to a console without
 * any UI. Otherwise it takes the single-instance lock for this executable and data folder,
 * registers every service as a lazily built singleton, and applies installer choices and the saved
 * language. It then runs the Avalonia desktop lifetime with either the main window or a one-file
 * diff window. The service provider and the instance lock are released after the last window
 * closes. Many registrations link singletons through callbacks that resolve their targets only
 * when fired.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Graft.Application.Avatars;
using Graft.Application.Hosting;
using Graft.Application.Journal;
using Graft.Application.Licensing;
using Graft.Application.Logging;
using Graft.Application.Modules;
using Graft.Application.Parsers;
using Graft.Application.Repositories;
using Graft.Application.Settings;
using Graft.Application.Workspaces;
using Graft.Core.Formats;
using Graft.Core.Git;
using Graft.Hosting.Accounts;
using Graft.Hosting.OAuth;
using Graft.Hosting.Providers;
using Graft.Hosting.Secrets;
using Graft.Licensing;
using Graft.Gui.Launch;
using Graft.Gui.Licensing;
using Graft.Gui.Localization;
using Graft.Gui.Modules;
using Graft.Gui.Services;
using Graft.Gui.Themes;
using Graft.Gui.Updates;
using Graft.Gui.ViewModels;
using Graft.Logging;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Velopack;

namespace Graft.Gui;

internal static partial class Program
{
    /// <summary>
    /// Entry point. The Windows UI stack needs a single-threaded apartment on the main thread,
    /// which this attribute requests; the return value is the process exit code.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        // Velopack first: it has to answer its install and update hooks
        // before anything else starts.
        var updateCore = VelopackApp.Build().SetArgs(args);

        // The uninstall cleanup is registered only on Windows, so other platforms run the hooks
        // with no callback attached.
        if (OperatingSystem.IsWindows())
        {
            // Callbacks must be attached before Run below, because Run is the call that dispatches
            // the hook the process was started for.
            updateCore.OnBeforeUninstallFastCallback(_ =>
            {
                // The three cleanups run in this order against the same install root: shortcuts,
                // then the PATH entry, then the protected folder.
                InstallerHandoff.RemoveShortcuts(InstallerHandoff.InstallRoot);
                InstallerHandoff.RemoveFromPath(InstallerHandoff.InstallRoot);
                InstallerHandoff.RemoveProtectedFolder(InstallerHandoff.InstallRoot);
            });
        }

        // On a normal launch this returns and startup continues; a hook launch is handled inside
        // Velopack.
        updateCore.Run();

        // Parsing happens after the hooks so a hook invocation's arguments never reach the launch
        // parser.
        var command = LaunchCommand.Parse(args);

        // Informational switches must not start the UI.
        if (command.Mode is LaunchMode.Help or LaunchMode.Invalid)
        {
            // PrintAndExit returns 0 for help and LaunchCommand.UsageExitCode for invalid input.
            return PrintAndExit(command);
        }

        var services = new ServiceCollection();
        // Logging is set up before any service is resolved; its DataDirectory also keys the
        // instance lock and all per-user stores below.
        var logging = GraftLogging.Configure(services, "gui", args);

        // One window per executable and data folder: a second start brings
        // the running one forward instead, unless --new-instance (or
        // GRAFT_NEW_INSTANCE) asks for another.
        var singleInstance = command.Mode == LaunchMode.Main && SingleInstance.IsWanted(command.NewInstance);
        // The lock key falls back to the base directory when ProcessPath is null. In diff mode, or
        // when another copy is requested, instance stays null without meaning a conflict.
        var instance = singleInstance
            ? SingleInstance.TryAcquire(Environment.ProcessPath ?? AppContext.BaseDirectory, logging.DataDirectory)
            : null;

        // The outer finally releases the lock on every exit path, including the early return for a
        // second instance.
        try
        {
            // Another instance already owns this executable and data folder.
            if (singleInstance && instance is null)
            {
                // A second start that found a running instance counts as success; the running one
                // is brought forward by the lock logic.
                return 0;
            }

            // Only factories are registered here; no singleton is built until first requested from
            // the provider.
            ConfigureServices(services, logging);
            var provider = services.BuildServiceProvider();
            try
            {
                var log = provider.GetRequiredService<ILoggerFactory>().CreateLogger("Graft.Gui");
                GraftLogging.LogStartup(log, logging);
                LogStarted(log, args.Length);

                // This runs before the settings are loaded for the language below, so anything it
                // changes in the store is seen by that Load.
                InstallerHandoff.ApplyChoices(provider.GetRequiredService<UserSettingsStore>(), logging.DataDirectory, log);

                // The Localizer starts on the default language; re-point it at the
                // saved one before the first window reads any key.
                Localizer.Current.SetLanguage(provider.GetRequiredService<UserSettingsStore>().Load().Language);

                // Both are resolved here and handed to App directly, so App does not need the
                // provider.
                var themeApplier = provider.GetRequiredService<AvaloniaThemeApplier>();
                var exceptionHandler = provider.GetRequiredService<UnhandledExceptionHandler>();

                // A factory rather than a window: App calls it once Avalonia is initialized, and
                // controls cannot be created before that. Diff mode relies on command.Diff being
                // set by the parser.
                Func<AppStartup> createStartup = command.Mode == LaunchMode.Diff
                    ? () => CreateDiffStartup(provider, command.Diff!)
                    : () => CreateMainStartup(provider);

                // StartWithClassicDesktopLifetime returns only when the lifetime shuts
                // down, so this point is reached after the last window is gone.
                BuildAvaloniaApp(() => new App(createStartup, themeApplier, exceptionHandler, instance))
                    .StartWithClassicDesktopLifetime(args);

                // Reached only after the desktop lifetime has ended.
                LogExited(log);
                return 0;
            }
            finally
            {
                // DisposeAsync is used because the synchronous Dispose of a Microsoft DI provider
                // throws when a singleton implements only IAsyncDisposable; blocking on it keeps
                // Main synchronous for STAThread.
                provider.DisposeAsync().AsTask().GetAwaiter().GetResult();
            }
        }
        finally
        {
            // Null when single-instance mode was off.
            instance?.Dispose();
        }
    }

    /// <summary>
    /// Prints help or a usage error to a console and returns the exit code, without building any
    /// services or UI.
    /// </summary>
    private static int PrintAndExit(LaunchCommand command)
    {
        // Attached first so output is visible even for a GUI-subsystem executable started from a
        // shell.
        ConsoleAttachment.Attach();

        if (command.Mode == LaunchMode.Help)
        {
            Console.Out.WriteLine(HelpText);
            return 0;
        }

        // Errors go to standard error with the full help text after a blank line. The help text
        // documents the usage code as 2.
        Console.Error.WriteLine($"graft-gui: {command.Error}");
        Console.Error.WriteLine();
        Console.Error.WriteLine(HelpText);
        return LaunchCommand.UsageExitCode;
    }

    /// <summary>
    /// Builds the main window and its lifecycle callbacks: the view model, its error reporter, an
    /// initializer run after the window is shown, and an exit callback. The settings and journal
    /// windows are passed as factories, so each opening creates a new window. The settings factory
    /// also builds new LFS and module view models each time, while accounts, fonts and themes stay
    /// singletons.
    /// </summary>
    internal static AppStartup CreateMainStartup(ServiceProvider provider)
    {
        var main = provider.GetRequiredService<MainWindowViewModel>();
        // A scale left unset in settings means 1.0.
        main.UiScale = provider.GetRequiredService<UserSettingsStore>().Load().UiScale ?? 1.0;
        var shell = provider.GetRequiredService<ShellViewModel>();
        var journal = provider.GetRequiredService<GitJournal>();

        // Not awaited: startup continues and the version text is filled in later on the UI thread.
        ShowGitVersionAsync(provider.GetRequiredService<GitInstallationChecker>(), shell);

        // A downloaded release is applied after exit, so the restart it asks for ends the program.
        if (main.Updates is { } updates)
            updates.RestartRequested += (_, _) => shell.ExitCommand.Execute(null);

        // AppStartup takes, in order, the window, the error reporter, the async initializer and
        // the shutdown action.
        return new AppStartup(
            new MainWindow(
                shell,
                () => new SettingsWindow
                {
                    DataContext = new SettingsViewModel(
                        provider.GetRequiredService<UserSettingsStore>(),
                        provider.GetRequiredService<ThemesViewModel>(),
                        main,
                        new GitInstanceDiscovery(provider.GetRequiredService<ILoggerFactory>()),
                        provider.GetRequiredService<GitProcessRunner>().GitExecutablePath)
                    {
                        // Accounts and Fonts are shared singletons, so state kept in them survives
                        // closing and reopening the settings window.
                        Accounts = provider.GetRequiredService<AccountsViewModel>(),
                        Fonts = provider.GetRequiredService<FontTrialViewModel>(),
                        Lfs = new LfsSettingsViewModel(
                            provider.GetRequiredService<Workspace>(),
                            provider.GetRequiredService<ILogger<LfsSettingsViewModel>>()),
                        Modules = new ModulesViewModel(
                            provider.GetRequiredService<ModuleHost>(),
                            provider.GetRequiredService<IFolderPicker>(),
                            provider.GetRequiredService<ParserCatalog>())
                    }
                },
                () => new GitJournalWindow
                {
                    DataContext = new GitJournalViewModel(
                        journal,
                        provider.GetRequiredService<IUiDispatcher>())
                })
            {
                // Settings are loaded on each close, so a change to ClosesToTray takes effect
                // without a restart.
                DataContext = main,

                // The tray entry leaves the process running, so the close button
                // has to move it too rather than destroy the shell.
                ClosesToTray = () => provider.GetRequiredService<UserSettingsStore>().Load().ClosesToTray
            },
            main.ReportError,
            async () =>
            {
                // Initialization runs through the startup callback after the window exists;
                // Updates may be null, so the automatic checks are optional.
                await main.InitializeAsync();
                // Automatic update checks start once the window is up; each runs only while the
                // settings' AutoCheck is on.
                main.Updates?.StartAutomaticChecks(TimeProvider.System, action => Avalonia.Threading.Dispatcher.UIThread.Post(action));
            },
            main.CloseForExit);
    }

    /// <summary>
    /// Builds a standalone diff window for one file. It opens its own RepositorySession rather than
    /// going through the Workspace, so none of the main-window services are created. One
    /// cancellation source links loading and closing.
    /// </summary>
    internal static AppStartup CreateDiffStartup(ServiceProvider provider, DiffLaunchRequest request)
    {
        var viewModel = new DiffWindowViewModel(
            request,
            provider.GetRequiredService<IRepositoryOpener>(),
            location => new RepositorySession(
                location,
                provider.GetRequiredService<GitProcessRunner>(),
                provider.GetRequiredService<ILoggerFactory>(),
                provider.GetRequiredService<FormatRegistry>()),
            provider.GetRequiredService<ILogger<DiffWindowViewModel>>());

        // No factory: the single diff window is the whole UI in this mode.
        var window = new DiffWindow { DataContext = viewModel };
        var cancellation = new CancellationTokenSource();

        return new AppStartup(
            window,
            viewModel.ReportError,
            async () =>
            {
                // Cancellation only comes from the shutdown action below, so an
                // OperationCanceledException just means the window closed mid-load and is ignored.
                try
                {
                    await viewModel.LoadAsync(cancellation.Token);
                }
                catch (OperationCanceledException)
                {
                }
            },
            () =>
            {
                // Cancel first so a running LoadAsync stops before the view model it uses is
                // disposed; the source is disposed last because the load still holds its token.
                cancellation.Cancel();
                viewModel.DisposeAsync().AsTask().GetAwaiter().GetResult();
                cancellation.Dispose();
            });
    }

    /// <summary>
    /// Refines the status bar's version segment once git's own report arrives.
    /// </summary>
    private static async Task ShowGitVersionAsync(GitInstallationChecker checker, ShellViewModel shell)
    {
        // ConfigureAwait(false) lets the rest of the method continue off the UI thread, which is
        // why the property is set through Post below.
        var installation = await checker.CheckAsync().ConfigureAwait(false);
        // When git reports no version, the status bar keeps its existing text.
        if (installation.Version is not { } version)
        {
            return;
        }

        // For example, a version value of 2.45.1 would show as "Git 2.45.1".
        Avalonia.Threading.Dispatcher.UIThread.Post(() => shell.GitVersionText = $"Git {version}");
    }

    /// <summary>
    /// Registers every service as a singleton, mostly through factory lambdas. Order does not
    /// matter, since factories run on first request; AvatarService and HttpClient are used by
    /// factories registered before them. Some factories also wire events or static hooks, so that
    /// wiring exists only once the service has been resolved.
    /// </summary>
    internal static void ConfigureServices(IServiceCollection services, GraftLoggingSetup logging)
    {
        services.AddSingleton(sp => new UserSettingsStore(
            logging.DataDirectory,
            sp.GetRequiredService<ILogger<UserSettingsStore>>()));

        // The git path is read from settings and located once, when the runner is first resolved;
        // later setting changes do not alter this runner.
        services.AddSingleton(sp =>
        {
            var configured = sp.GetRequiredService<UserSettingsStore>().Load().GitExecutablePath;
            // When the locator finds nothing, the bare name "git" is used, leaving the lookup to
            // the process launcher's PATH search.
            var located = new GitExecutableLocator(sp.GetRequiredService<ILogger<GitExecutableLocator>>())
                .Locate(configured).Path ?? "git";

            return new GitProcessRunner(located, sp.GetRequiredService<ILogger<GitProcessRunner>>());
        });
        services.AddSingleton(sp => new GitInstallationChecker(
            sp.GetRequiredService<GitProcessRunner>(),
            sp.GetRequiredService<ILogger<GitInstallationChecker>>()));
        services.AddSingleton(sp => new GitJournal(
            sp.GetRequiredService<GitProcessRunner>(),
            logging.DataDirectory,
            sp.GetRequiredService<ILoggerFactory>()));
        services.AddSingleton(sp => new GitRepositoryOpener(
            sp.GetRequiredService<GitProcessRunner>(),
            sp.GetRequiredService<GitInstallationChecker>(),
            sp.GetRequiredService<ILogger<GitRepositoryOpener>>()));
        // Exposes the concrete opener through IRepositoryOpener for the Workspace and the diff
        // window.
        services.AddSingleton<IRepositoryOpener>(sp => new GitRepositoryOpenService(
            sp.GetRequiredService<GitRepositoryOpener>()));
        services.AddSingleton<IUiDispatcher, AvaloniaUiDispatcher>();
        // GraftApp is the object handed to modules; the Workspace factory fills in its Hosting and
        // CloseRepository.
        services.AddSingleton<Graft.Gui.Modules.GraftApp>();
        services.AddSingleton(sp => new ModuleUi(
            sp.GetRequiredService<ModuleHost>(),
            sp.GetRequiredService<Graft.Gui.Modules.GraftApp>(),
            sp.GetRequiredService<ILogger<ModuleUi>>()));
        // The module host starts with an empty FormatRegistry and two built-in modules. The agents
        // module gets the terminal shell found next to the git executable.
        services.AddSingleton(sp =>
        {
            var loggerFactory = sp.GetRequiredService<ILoggerFactory>();
            var runner = sp.GetRequiredService<GitProcessRunner>();
            var shell = TerminalShellLocator.Locate(runner.GitExecutablePath);

            var modules = new ModuleHost(
                new FormatRegistry([], null),
                [
                    new Graft.Modules.Unreal.UnrealModule(),
                    new Graft.Modules.Agents.AgentsModule(
                        runner,
                        logging.DataDirectory,
                        shell.Executable,
                        shell.Arguments)
                ],
                logging.DataDirectory,
                sp.GetRequiredService<UserSettingsStore>(),
                loggerFactory,
                sp.GetRequiredService<Graft.Gui.Modules.GraftApp>());

            var license = sp.GetRequiredService<LicenseManager>();
            // Evaluated on each call, so a license change is reflected at the next check without
            // rebuilding the host.
            modules.ModulesAllowed = () => license.Status.Mode == LicenseMode.Full;

            // A verdict arrives from the network and can change the program's
            // features without anything being opened, so the facets are re-read
            // on the UI thread rather than from the thread that reports it.
            license.Changed += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(modules.Reload);

            // The first Reload runs on whichever thread first resolved the host; later ones are
            // posted to the UI thread by the handler above.
            modules.Reload();
            return modules;
        });
        // The shared FormatRegistry is the module host's registry. Resolving it also installs the
        // static FileTypeTag hook, so file tags from modules appear only after this registration
        // has been resolved.
        services.AddSingleton(sp =>
        {
            var registry = sp.GetRequiredService<ModuleHost>().Registry;

            // Extensions are lowercased before lookup: "Map.UMAP" gives ".UMAP", then ".umap".
            // Files with no matching format give null.
            FileTypeTag.FormatTag = path => registry.Find(path)?.FileTag(Path.GetExtension(path).ToLowerInvariant());

            return registry;
        });
        // The parser catalog is bound to the official address and its public key.
        services.AddSingleton(sp => new ParserCatalog(
            sp.GetRequiredService<HttpClient>(),
            sp.GetRequiredService<ModuleHost>(),
            OfficialCatalog.Address,
            OfficialCatalog.PublicKeyPem,
            sp.GetRequiredService<ILogger<ParserCatalog>>()));

        services.AddSingleton(sp => new ChangesViewModel(
            sp.GetRequiredService<IUiDispatcher>(),
            sp.GetRequiredService<ILogger<ChangesViewModel>>(),
            sp.GetRequiredService<ILogger<ConflictViewModel>>()));
        // The push is resolved only when the callback runs, not while the panel is built.
        services.AddSingleton(sp => new CommitPanelViewModel(
            sp.GetRequiredService<ChangesViewModel>(),
            sp.GetRequiredService<ILogger<CommitPanelViewModel>>())
        {
            PushAfterCommit = () => sp.GetRequiredService<BranchesViewModel>().PushCommand.ExecuteAsync()
        });
        // The lock view reads the selected change on demand; with nothing selected the path is
        // null.
        services.AddSingleton(sp => new LocksViewModel(
            sp.GetRequiredService<IUiDispatcher>(),
            () => sp.GetRequiredService<ChangesViewModel>().SelectedEntry?.Path,
            sp.GetRequiredService<ILogger<LocksViewModel>>(),
            sp.GetRequiredService<FormatRegistry>()));
        services.AddSingleton(sp => new CommitDetailsViewModel(
            sp.GetRequiredService<ILogger<CommitDetailsViewModel>>(),
            sp.GetRequiredService<AvatarService>()));
        services.AddSingleton<AvatarService>(sp => new AvatarService(
            sp.GetRequiredService<RepositoryHosting>(),
            sp.GetRequiredService<HttpClient>(),
            logging.DataDirectory,
            sp.GetRequiredService<ILogger<AvatarService>>()));
        services.AddSingleton<IFolderPicker>(sp => new AvaloniaFolderPicker(
            AvaloniaFolderPicker.CurrentMainWindow,
            sp.GetRequiredService<ILogger<AvaloniaFolderPicker>>()));
        // A getter rather than a value, so the branch groups see module groups as they stand after
        // each module Reload.
        services.AddSingleton(sp =>
        {
            var modules = sp.GetRequiredService<ModuleHost>();
            return new BranchGroups(() => modules.BranchGroups, sp.GetRequiredService<UserSettingsStore>());
        });
        services.AddSingleton(sp => new BranchesViewModel(
            sp.GetRequiredService<IUiDispatcher>(),
            sp.GetRequiredService<IFolderPicker>(),
            sp.GetRequiredService<ILogger<BranchesViewModel>>())
        {
            Groups = sp.GetRequiredService<BranchGroups>()
        });
        services.AddSingleton(sp => new HistoryViewModel(
            sp.GetRequiredService<ILogger<HistoryViewModel>>(),
            sp.GetRequiredService<CommitDetailsViewModel>(),
            sp.GetRequiredService<BranchesViewModel>())
        {
            Groups = sp.GetRequiredService<BranchGroups>()
        });

        services.AddSingleton<UnhandledExceptionHandler>();

        // Building the Workspace also configures GraftApp: repository access for modules goes
        // through the active session, and closing goes through the workspace. Before this factory
        // runs, GraftApp has neither set.
        services.AddSingleton<Workspace>(sp =>
        {
            var workspace = new Workspace(
                sp.GetRequiredService<IRepositoryOpener>(),
                location => new RepositorySession(
                    location,
                    sp.GetRequiredService<GitProcessRunner>(),
                    sp.GetRequiredService<ILoggerFactory>(),
                    sp.GetRequiredService<FormatRegistry>()),
                sp.GetRequiredService<UserSettingsStore>(),
                new RecentRepositories(
                    sp.GetRequiredService<UserSettingsStore>(),
                    sp.GetRequiredService<ILogger<RecentRepositories>>()),
                sp.GetRequiredService<ILogger<Workspace>>());

            var app = sp.GetRequiredService<Gui.Modules.GraftApp>();
            // The session getter is read on each use, so modules always see the currently active
            // repository, or null when none is open.
            app.Hosting = new Gui.Modules.GraftHosting(
                () => workspace.Active?.Session,
                sp.GetRequiredService<RepositoryHosting>(),
                sp.GetRequiredService<GitProcessRunner>(),
                sp.GetRequiredService<ILoggerFactory>());

            app.CloseRepository = workspace.CloseAsync;

            var ui = sp.GetRequiredService<IUiDispatcher>();
            // Every change of the active repository is forwarded to modules on the UI thread, with
            // a null path when none remains active.
            workspace.ActiveChanged += (_, _) => ui.Post(() => app.SetRepository(workspace.Active?.Path));

            return workspace;
        });

        services.AddSingleton<WorkspaceCatalog>(sp =>
        {
            return new WorkspaceCatalog(
                sp.GetRequiredService<UserSettingsStore>(),
                sp.GetRequiredService<Workspace>(),
                sp.GetRequiredService<ILogger<WorkspaceCatalog>>());
        });
        services.AddSingleton(sp => new TerminalLauncher(
            sp.GetRequiredService<GitProcessRunner>().GitExecutablePath,
            sp.GetRequiredService<ILogger<TerminalLauncher>>()));
        // A stash change refreshes the history; the refresh is started and not awaited.
        services.AddSingleton(sp =>
        {
            var stash = new StashViewModel(sp.GetRequiredService<ILogger<StashViewModel>>());
            stash.Changed += (_, _) => sp.GetRequiredService<HistoryViewModel>().RefreshCommand.ExecuteAsync();
            return stash;
        });

        // welcome is declared first so the clone-source callback can capture the variable; it is
        // assigned before Reload at the end, and the callback only runs after a source is chosen.
        services.AddSingleton(sp =>
        {
            WelcomeViewModel welcome = null!;
            // Opening goes through a lambda because MainWindowViewModel's own factory resolves
            // WelcomeViewModel; resolving it here, eagerly, would recurse.
            welcome = new WelcomeViewModel(
                new GitCloner(sp.GetRequiredService<GitProcessRunner>(), sp.GetRequiredService<ILogger<GitCloner>>()),
                new GitRepositoryCreator(
                    sp.GetRequiredService<GitProcessRunner>(),
                    sp.GetRequiredService<ILogger<GitRepositoryCreator>>()),
                new RecentRepositories(
                    sp.GetRequiredService<UserSettingsStore>(),
                    sp.GetRequiredService<ILogger<RecentRepositories>>()),
                sp.GetRequiredService<IFolderPicker>(),
                path => sp.GetRequiredService<MainWindowViewModel>().OpenPathAsync(path),
                sp.GetRequiredService<ILogger<WelcomeViewModel>>())
            {
                Sources = new CloneSourcesViewModel(
                    sp.GetRequiredService<AccountService>(),
                    sp.GetRequiredService<IHostingProviderFactory>(),
                    url => welcome.Url = url)
            };
            // Sources are listed as soon as the view model is built.
            welcome.Sources.Reload();
            return welcome;
        });
        services.AddSingleton(sp => new PullRequestsViewModel(
            sp.GetRequiredService<RepositoryHosting>(),
            sp.GetRequiredService<BranchesViewModel>(),
            sp.GetRequiredService<ILogger<PullRequestsViewModel>>()));
        services.AddSingleton(sp => new PipelinesViewModel(
            sp.GetRequiredService<RepositoryHosting>(),
            sp.GetRequiredService<BranchesViewModel>(),
            sp.GetRequiredService<ILogger<PipelinesViewModel>>()));
        // With no configured server the manager is built without a server client. Its other inputs
        // are the public key, the data folder, the device fingerprint, the machine name and the
        // build date.
        services.AddSingleton(sp =>
        {
            var baseUrl = LicenseConfig.Server;

            var manager = new LicenseManager(
                baseUrl is null ? null : new LicenseServerClient(sp.GetRequiredService<HttpClient>(), baseUrl),
                LicenseConfig.PublicKeyPem,
                logging.DataDirectory,
                DeviceFingerprint.Current(),
                Environment.MachineName,
                LicenseConfig.BuildDate,
                TimeProvider.System,
                sp.GetRequiredService<ILogger<LicenseManager>>());

            return manager;
        });
        services.AddSingleton(sp => new LicenseViewModel(
            sp.GetRequiredService<LicenseManager>(),
            TimeProvider.System));

        // Update checks and installs go through the Velopack-backed IAppUpdater.
        services.AddSingleton<IAppUpdater>(sp => new VelopackUpdater(
            sp.GetRequiredService<ILogger<VelopackUpdater>>()));
        services.AddSingleton(sp => new UpdatesViewModel(
            sp.GetRequiredService<IAppUpdater>(),
            sp.GetRequiredService<UserSettingsStore>(),
            UpdateFeed.BuiltIn,
            sp.GetRequiredService<ILogger<UpdatesViewModel>>()));
        // The main view model composes most other singletons, so resolving it builds nearly the
        // whole graph, including the Workspace and the module host.
        services.AddSingleton<MainWindowViewModel>(sp => new MainWindowViewModel(
            sp.GetRequiredService<IFolderPicker>(),
            sp.GetRequiredService<Workspace>(),
            sp.GetRequiredService<WorkspaceCatalog>(),
            sp.GetRequiredService<ILogLevelControl>(),
            logging.LogDirectory,
            sp.GetRequiredService<ChangesViewModel>(),
            sp.GetRequiredService<CommitPanelViewModel>(),
            sp.GetRequiredService<HistoryViewModel>(),
            sp.GetRequiredService<BranchesViewModel>(),
            sp.GetRequiredService<LocksViewModel>(),
            sp.GetRequiredService<ILogger<MainWindowViewModel>>())
        {
            Stash = sp.GetRequiredService<StashViewModel>(),
            Updates = sp.GetRequiredService<UpdatesViewModel>(),
            License = sp.GetRequiredService<LicenseViewModel>(),
            Identity = CreateIdentity(sp),
            BranchesPage = new BranchesPageViewModel(
                sp.GetRequiredService<BranchesViewModel>(),
                sp.GetRequiredService<HistoryViewModel>()),
            Welcome = sp.GetRequiredService<WelcomeViewModel>(),
            PullRequests = sp.GetRequiredService<PullRequestsViewModel>(),
            Pipelines = sp.GetRequiredService<PipelinesViewModel>(),
            Terminal = new TerminalViewModel(
                TerminalShellLocator.Locate(sp.GetRequiredService<GitProcessRunner>().GitExecutablePath))
        });

        // One HttpClient serves every network consumer here, so the 30-second timeout applies to
        // each of their requests.
        services.AddSingleton(_ => new HttpClient { Timeout = TimeSpan.FromSeconds(30) });
        services.AddSingleton<IHostingProviderFactory>(sp => new HostingProviderFactory(
            sp.GetRequiredService<HttpClient>(),
            sp.GetRequiredService<ILoggerFactory>()));
        // Account records are kept in the user settings, and secrets go to the store that
        // SecretStoreFactory picks.
        services.AddSingleton(sp => new AccountService(
            new SettingsAccountStore(sp.GetRequiredService<UserSettingsStore>()),
            SecretStoreFactory.Create(sp.GetRequiredService<ILoggerFactory>()),
            sp.GetRequiredService<IHostingProviderFactory>(),
            sp.GetRequiredService<ILogger<AccountService>>()));
        services.AddSingleton(sp => new RepositoryHosting(
            sp.GetRequiredService<AccountService>(),
            sp.GetRequiredService<IHostingProviderFactory>(),
            sp.GetRequiredService<ILogger<RepositoryHosting>>()));
        services.AddSingleton(sp =>
        {
            var viewModel = new AccountsViewModel(
                sp.GetRequiredService<AccountService>(),
                sp.GetRequiredService<ILogger<AccountsViewModel>>())
            {
                DeviceFlow = new DeviceFlowClient(
                    sp.GetRequiredService<HttpClient>(),
                    sp.GetRequiredService<ILogger<DeviceFlowClient>>()),
                ClientIds = () => sp.GetRequiredService<UserSettingsStore>().Load().OAuthClientIds
            };

            // Signing in or out changes what the pull request and pipeline views
            // can show, so both re-query on every change.
            viewModel.Changed += (_, _) =>
            {
                // Both refreshes are started without awaiting, so the handler returns right away.
                sp.GetRequiredService<PullRequestsViewModel>().RefreshAsync();
                sp.GetRequiredService<PipelinesViewModel>().RefreshAsync();
            };
            return viewModel;
        });
        // The font list is taken from the system once, at construction. The setter writes into
        // Application.Current's resources, so it needs the Avalonia application to be running when
        // called.
        services.AddSingleton(_ => new FontTrialViewModel(
            Avalonia.Media.FontManager.Current.SystemFonts.Select(font => font.Name),
            (key, family) => Avalonia.Application.Current!.Resources[key] = family));

        // The embedded catalog is loaded and the module themes are applied to it on first
        // resolution, so any resolution of the catalog includes module themes.
        services.AddSingleton(sp =>
        {
            var catalog = ThemeCatalog.LoadEmbedded();

            // Visual themes of the modules.
            new ModuleThemes(
                sp.GetRequiredService<ModuleHost>(),
                catalog,
                sp.GetRequiredService<IUiDispatcher>(),
                sp.GetRequiredService<ILogger<ModuleThemes>>()).Apply();

            return catalog;
        });
        services.AddSingleton<ThemeService>();
        services.AddSingleton<AvaloniaThemeApplier>();
        services.AddSingleton<ThemesViewModel>();

        services.AddSingleton<ShellViewModel>();
    }

    /// <summary>
    /// UsePlatformDetect picks the windowing backend for the current OS.
    /// </summary>
    private static AppBuilder BuildAvaloniaApp(Func<App> createApp)
        => AppBuilder.Configure(createApp).UsePlatformDetect();

    /// <summary>
    /// Source-generated log methods at Trace level, so they appear only with --verbose or
    /// --log-level trace.
    /// </summary>
    [LoggerMessage(EventId = 8000, EventName = "Gui.Started", Level = LogLevel.Trace, Message = "graft-gui started with {ArgumentCount} arguments")]
    private static partial void LogStarted(ILogger logger, int argumentCount);

    [LoggerMessage(EventId = 8001, EventName = "Gui.Exited", Level = LogLevel.Trace, Message = "graft-gui exited")]
    private static partial void LogExited(ILogger logger);

    /// <summary>
    /// Builds the repository identity facet; saving it refreshes the pull request and pipeline views.
    /// </summary>
    private static RepositoryIdentityViewModel CreateIdentity(IServiceProvider services)
    {
        // The pull request and pipeline views are resolved inside the handler, when Saved fires,
        // not when the identity is built; their refreshes are not awaited.
        var identity = new RepositoryIdentityViewModel(services.GetRequiredService<RepositoryHosting>());
        identity.Saved += (_, _) =>
        {
            services.GetRequiredService<PullRequestsViewModel>().RefreshAsync();
            services.GetRequiredService<PipelinesViewModel>().RefreshAsync();
        };

        return identity;
    }

    // Plain strings on purpose: this runs before any logging setup, on a
    // console that was attached here.
    private const string HelpText = """
        graft-gui [--new-instance]        open the main window; a running one of the same exe and data
                                          folder is brought forward instead, unless --new-instance
                                          (or GRAFT_NEW_INSTANCE=1) asks for another copy
        graft-gui diff --repo <path> --file <path> [--base <rev>] [--head <rev>]
                                          open the diff window of one file

        diff options:
          --repo <path>   repository (any folder inside its work tree)
          --file <path>   file: relative to the repository root, or absolute inside it
          --base <rev>    older revision (default HEAD)
          --head <rev>    newer revision; without it the working copy is compared
                          (--base other than HEAD needs --head)

        common options:
          --log-level <level>   trace, debug, information, warning, error
          --verbose             same as --log-level trace
          -h, --help            print this text

        exit codes: 0 ok; 2 wrong arguments
        """;
}
