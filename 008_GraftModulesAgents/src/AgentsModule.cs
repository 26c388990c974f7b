using Graft.Core.Git;
using Graft.Sdk;
using Graft.Sdk.Ui;
using Graft.Core.Text;
using Microsoft.Extensions.Logging;
using Graft.Modules.Agents.Tasks;

namespace Graft.Modules.Agents;

/// <summary>
/// The agents module: AI agent sessions, each in its own terminal and its own work tree. Branches
/// whose names start with <c>agent/</c> are grouped as the agents' own in branch lists.
/// </summary>
/// <remarks>
/// The workspace and the task folders are created once, when the module configures, and are handed
/// to the view model each time the sessions section is created.
/// </remarks>
public sealed class AgentsModule : IGraftModule, IGraftUiModule
{
    public const string Id = "agents";

    private readonly GitProcessRunner _runner;
    private readonly string _dataDirectory;
    private readonly string _shellExecutable;
    private readonly IReadOnlyList<string> _shellArguments;

    // Created in Configure and shared with the section factory in ConfigureUi.
    private ILoggerFactory? _loggers;
    private AgentWorkspace? _workspace;
    private AgentTaskFolders? _taskFolders;

    /// <summary>
    /// The data directory and shell executable must be non-empty; the shell arguments may be an
    /// empty list but not null.
    /// </summary>
    public AgentsModule(
        GitProcessRunner runner,
        string dataDirectory,
        string shellExecutable,
        IReadOnlyList<string> shellArguments)
    {
        ArgumentNullException.ThrowIfNull(runner);
        ArgumentException.ThrowIfNullOrEmpty(dataDirectory);
        ArgumentException.ThrowIfNullOrEmpty(shellExecutable);
        ArgumentNullException.ThrowIfNull(shellArguments);
        _runner = runner;
        _dataDirectory = dataDirectory;
        _shellExecutable = shellExecutable;
        _shellArguments = shellArguments;
    }

    public void Configure(IModuleBuilder builder)
    {
        ArgumentNullException.ThrowIfNull(builder);
        // Texts are registered before the group and tag lambdas can first look them up.
        AgentsTexts.EnsureRegistered();
        // Branches carrying the agent prefix are shown as their own group, with their own tag.
        builder.AddBranchGroup(new BranchGroupContribution(
            Id,
            () => Texts.Get("Agents.BranchGroup"),
            () => Texts.Get("Agents.BranchTag"),
            static name => name.StartsWith("agent/", StringComparison.Ordinal)));

        // The first call creates the workspace; a later call keeps the existing one.
        var loggers = builder.LoggerFactory;
        _loggers = loggers;
        // Only the first call builds the workspace; a later Configure changes _loggers but leaves
        // the workspace with its first loggers.
        _workspace ??= new AgentWorkspace(
            new GitWorktreeOperations(
                _runner,
                new GitWorktreeReader(_runner, loggers.CreateLogger<GitWorktreeReader>()),
                loggers.CreateLogger<GitWorktreeOperations>()),
            new AgentSessionStore(_dataDirectory, loggers.CreateLogger<AgentSessionStore>()),
            _dataDirectory,
            loggers.CreateLogger<AgentWorkspace>());

        // As with the workspace, the first call creates the task folders and a later call keeps them.
        _taskFolders ??= new AgentTaskFolders(_dataDirectory, loggers.CreateLogger<AgentTaskFolders>());
    }

    /// <summary>
    /// The module id doubles as the branch group id.
    /// </summary>
    public ModuleDescriptor Descriptor { get; } = new(
        Id, "AI agents", null, "Graft",
        "Agent sessions in their own terminals, work trees and branches");

    public void ConfigureUi(IUiModuleBuilder builder)
    {
        ArgumentNullException.ThrowIfNull(builder);
        // Without Configure having run, the workspace and task folders do not exist, so no
        // sessions section is added.
        if (_workspace is null || _taskFolders is null)
        {
            return;
        }

        // Each created section gets its own view model on the shared workspace and task folders.
        var app = builder.App;
        // Locals are captured so the section factory never sees the nullable fields; the logger
        // factory is still read from its field when a view is created.
        var workspace = _workspace;
        var taskFolders = _taskFolders;
        builder.AddSection(new SectionContribution(
            "sessions",
            () => Texts.Get("Agents.Section"),
            () => new AgentsView
            {
                ShellExecutable = _shellExecutable,
                ShellArguments = _shellArguments,
                DataContext = new AgentsViewModel(app, workspace, taskFolders, _loggers),
            },
            () => Texts.Get("Agents.SectionTip")));
    }
}
