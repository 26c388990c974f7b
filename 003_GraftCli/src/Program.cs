/*
 * Builds the service container, parses the arguments and hands them to CliRunner, whose exit code
 * becomes the process exit code. ConfigureServices registers singletons for the settings store,
 * the Git process runner and the repository opener. Main builds the other collaborators and passes
 * them to the runner as instances or factories, so those behind factories are created only when a
 * command asks for them. Standard output and error are UTF-8 writers without a byte order mark,
 * and Ctrl+C cancels the token given to the run.
 */
using System.Net.Http;
using System.Reflection;
using System.Text;
using Graft.Application.Assets;
using Graft.Application.Modules;
using Graft.Application.Repositories;
using Graft.Application.Settings;
using Graft.Core.Formats;
using Graft.Core.Git;
using Graft.Core.Text;
using Graft.Hosting.Accounts;
using Graft.Hosting.OAuth;
using Graft.Hosting.Providers;
using Graft.Hosting.Secrets;
using Graft.Logging;
using Graft.Modules.Unreal;
using Graft.Sdk;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Graft.Cli;

/// <summary>
/// The Graft command-line client: the assets of a Git repository, inspected, viewed, diffed and
/// checked out by thin commands over the application layer.
/// </summary>
internal static partial class Program
{
    /// <summary>Composition root: Git format detection, the asset service, the CLI.</summary>
    private static async Task<int> Main(string[] args)
    {
        var services = new ServiceCollection();
        // Logging is configured on the collection before the other registrations, and the returned
        // setup also supplies the data directory used by the settings store and the module host.
        GraftLoggingSetup logging = GraftLogging.Configure(services, "cli", args);
        ConfigureServices(services, logging);
        // Declared first with await using, so the provider is disposed last, after the writers and
        // clients declared below.
        await using ServiceProvider provider = services.BuildServiceProvider();

        ILogger startupLogger = provider.GetRequiredService<ILoggerFactory>().CreateLogger("Graft.Cli");
        GraftLogging.LogStartup(startupLogger, logging);
        LogStarted(startupLogger, args.Length);

        // Output is not auto-flushed, so pending text is flushed when this writer is disposed as
        // Main returns.
        await using var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false))
        { NewLine = "\n" };
        // Errors flush on every write, so they appear at once even while standard output is still
        // buffered.
        await using var error = new StreamWriter(Console.OpenStandardError(), new UTF8Encoding(false))
        { NewLine = "\n", AutoFlush = true };
        using var cancellation = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true; // the host cleans up; the process must not vanish mid-operation
            // The runner sees this through the token passed to RunAsync.
            cancellation.Cancel();
        };

        ILoggerFactory loggerFactory = provider.GetRequiredService<ILoggerFactory>();
        UserSettingsStore settingsStore = provider.GetRequiredService<UserSettingsStore>();
        // Set before any command text is produced, and an unset language falls back to English.
        Texts.Language = settingsStore.Load().Language ?? "en";
        // The module host loads the Unreal module and builds its registry only on the first access
        // to Value, so commands that never open a session or the file service skip module loading.
        var formats = new Lazy<FormatRegistry>(() =>
        {
            var host = new ModuleHost(new FormatRegistry([], null), [new UnrealModule()],
                logging.DataDirectory, settingsStore, loggerFactory, app: null);
            host.Reload();
            return host.Registry;
        });
        // One client with a 30 second timeout is shared by the hosting provider factory and the
        // device flow client, and it outlives the account service declared after it.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        using var accountService = new AccountService(new SettingsAccountStore(settingsStore),
            SecretStoreFactory.Create(loggerFactory), new HostingProviderFactory(http, loggerFactory),
            loggerFactory.CreateLogger<AccountService>());
        using var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
        // Each factory builds a new instance per call, and the OAuth client ids are read from
        // settings when that lambda runs, not at startup.
        var runner = new CliRunner(
            provider.GetRequiredService<IRepositoryOpener>(),
            location => new RepositorySession(location,
                provider.GetRequiredService<GitProcessRunner>(), loggerFactory, formats.Value),
            output,
            error,
            ProgramVersion(),
            loggerFactory.CreateLogger<CliRunner>(),
            files: () => new StandaloneFileService(formats.Value,
                new GitDiffReader(provider.GetRequiredService<GitProcessRunner>(),
                    loggerFactory.CreateLogger<GitDiffReader>()), loggerFactory.CreateLogger<StandaloneFileService>()),
            cloner: () => new GitCloner(provider.GetRequiredService<GitProcessRunner>(),
                loggerFactory.CreateLogger<GitCloner>()),
            discovery: () => new GitInstanceDiscovery(loggerFactory),
            accountServices: new AccountCommandServices(accountService,
                new DeviceFlowClient(http, loggerFactory.CreateLogger<DeviceFlowClient>()),
                () => settingsStore.Load().OAuthClientIds, input));
        return await runner.RunAsync(CommandLineParser.Parse(args), cancellation.Token).ConfigureAwait(false);
    }

    /// <summary>Git is located from the configured path at startup, falling back to "git" on the PATH.</summary>
    private static void ConfigureServices(IServiceCollection services, GraftLoggingSetup logging)
    {
        // These factories run on first resolution, and the singleton lifetime keeps one instance
        // per provider.
        services.AddSingleton(serviceProvider => new UserSettingsStore(logging.DataDirectory,
            serviceProvider.GetRequiredService<ILogger<UserSettingsStore>>()));
        // The Git executable is located once, when the runner is first resolved, and a null path
        // from the locator falls back to plain git.
        services.AddSingleton(serviceProvider =>
            new GitProcessRunner(new GitExecutableLocator(
                    serviceProvider.GetRequiredService<ILogger<GitExecutableLocator>>())
                .Locate(serviceProvider.GetRequiredService<UserSettingsStore>().Load().GitExecutablePath).Path
                ?? "git", serviceProvider.GetRequiredService<ILogger<GitProcessRunner>>(), CliGitEnvironment.Create(CliGitEnvironment.HasOwnSsh)));
        services.AddSingleton(serviceProvider => new GitInstallationChecker(
            serviceProvider.GetRequiredService<GitProcessRunner>(),
            serviceProvider.GetRequiredService<ILogger<GitInstallationChecker>>()));
        services.AddSingleton(serviceProvider => new GitRepositoryOpener(
            serviceProvider.GetRequiredService<GitProcessRunner>(),
            serviceProvider.GetRequiredService<GitInstallationChecker>(),
            serviceProvider.GetRequiredService<ILogger<GitRepositoryOpener>>()));
        services.AddSingleton<IRepositoryOpener>(serviceProvider =>
            new GitRepositoryOpenService(serviceProvider.GetRequiredService<GitRepositoryOpener>()));
    }

    // AssemblyInformationalVersion may carry a +metadata suffix; only the part before it is shown.
    private static string ProgramVersion()
    {
        // Falls back to the assembly version, then to 0.0.0, when no informational version is
        // present.
        string informational = typeof(Program).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? typeof(Program).Assembly.GetName().Version?.ToString() ?? "0.0.0";
        // Only the first plus sign counts, and a string without one is returned whole.
        int plus = informational.IndexOf('+', StringComparison.Ordinal);
        return plus < 0 ? informational : informational[..plus];
    }

    /// <summary>
    /// Source-generated logging method at Trace level, written only when the configured minimum
    /// level allows trace events.
    /// </summary>
    [LoggerMessage(EventId = 7000, EventName = "Cli.Started", Level = LogLevel.Trace,
        Message = "graft started with {ArgumentCount} arguments")]
    private static partial void LogStarted(ILogger logger, int argumentCount);
}
