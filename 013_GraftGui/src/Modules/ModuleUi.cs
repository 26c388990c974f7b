using Graft.Application.Modules;
using Graft.Gui.ViewModels;
using Graft.Sdk;
using Graft.Sdk.Ui;

namespace Graft.Gui.Modules;

/// <summary>
/// Collects what the active modules offer the window: sections next to its own.
/// Reads <c>IGraftUiModule</c> where a module implements it — in its main type or in any other
/// public type of its assembly — so a module whose main type is kept free of UI references still
/// adds sections.
/// </summary>
public sealed partial class ModuleUi
{
    /// <summary>
    /// Filled once by the constructor, in the order the host lists its active modules and, within a
    /// module, the order its parts add sections.
    /// </summary>
    private readonly List<ModuleSectionItem> _sections = new();

    /// <param name="app">the live application the contributions are wired to</param>
    /// <exception cref="ArgumentNullException">Raised when <paramref name="modules"/> or <paramref name="app"/> is <see langword="null"/>.</exception>
    public ModuleUi(ModuleHost modules, IGraftApp app, Microsoft.Extensions.Logging.ILogger<ModuleUi> logger)
    {
        // Checked before any module is visited, so a null argument fails the construction instead
        // of every module's Collect.
        ArgumentNullException.ThrowIfNull(modules);
        ArgumentNullException.ThrowIfNull(app);
        ArgumentNullException.ThrowIfNull(logger);
        _modules = modules;
        _logger = logger;
        // Each module is collected on its own; a failing one is logged inside Collect and the loop
        // goes on with the next.
        foreach (var module in modules.ActiveModules)
            Collect(module, app);
    }

    private readonly ModuleHost _modules;
    private readonly Microsoft.Extensions.Logging.ILogger<ModuleUi> _logger;

    /// <summary>Logs how many sections a module adds to the window.</summary>
    [Microsoft.Extensions.Logging.LoggerMessage(EventId = 8150, EventName = "Gui.ModuleUiCollected", Level = Microsoft.Extensions.Logging.LogLevel.Information, Message = "Module {ModuleId} adds {Sections} section(s) to the window")]
    private partial void LogCollected(string moduleId, int sections);

    [Microsoft.Extensions.Logging.LoggerMessage(EventId = 8151, EventName = "Gui.ModuleUiFailed", Level = Microsoft.Extensions.Logging.LogLevel.Warning, Message = "Interface parts of module {ModuleId} are not used: its code failed")]
    private partial void LogFailed(string moduleId, Exception exception);

    /// <summary>Adds the sections of one module. When its interface code fails, the module loses only its sections and the failure is logged; the application still starts.</summary>
    private void Collect(ActiveModule module, IGraftApp app)
    {
        var id = module.Info.Id;
        try
        {
            // A fresh builder per module, so a module that throws halfway adds none of the
            // sections it had already added.
            var builder = new Builder(app);
            foreach (var part in UiParts(module))
                part.ConfigureUi(builder);
            // The id is prefixed with the module id, so two modules may use the same section id
            // without clashing, e.g. "diffstat/summary".
            foreach (var section in builder.Sections)
                _sections.Add(new ModuleSectionItem($"{id}/{section.Id}", section.Title, section.ToolTip, section.CreateView) { BeforeBuiltIn = section.BeforeBuiltIn });
            // A module that adds nothing is not logged, keeping the log to modules that change the
            // window.
            if (builder.Sections.Count > 0)
                LogCollected(id, builder.Sections.Count);
        }
        catch (Exception exception)
        {
            LogFailed(id, exception);
        }
    }

    /// <summary>
    /// The part of a module that adds to the window: the module itself when it implements the
    /// interface, and every other public interface-implementing type its assembly declares.
    /// </summary>
    private static IEnumerable<IGraftUiModule> UiParts(ActiveModule module)
    {
        // The main type is yielded first, and excluded from the scan below, so it is never
        // configured twice.
        if (module.Module is IGraftUiModule hosted)
            yield return hosted;
        foreach (var type in module.Types())
        {
            // Only public, concrete classes with a parameterless constructor can be created here;
            // any other implementing type is skipped silently.
            if (type is { IsClass: true, IsAbstract: false, IsPublic: true } && type != module.Module.GetType()
                && typeof(IGraftUiModule).IsAssignableFrom(type) && type.GetConstructor(Type.EmptyTypes) is not null)
                yield return (IGraftUiModule)Activator.CreateInstance(type)!;
        }
    }

    /// <summary>Sections in load order.</summary>
    public IReadOnlyList<ModuleSectionItem> Sections => _sections;

    /// <summary>Commands the modules contribute.</summary>
    public IReadOnlyList<CommandContribution> Commands => _modules.Commands;

    /// <summary>Collects what a module offers the window.</summary>
    private sealed class Builder : IUiModuleBuilder
    {
        public Builder(IGraftApp app) => App = app;

        /// <summary>Sections the module adds, in order.</summary>
        public List<SectionContribution> Sections { get; } = new();

        /// <summary>The live application.</summary>
        public IGraftApp App { get; }

        /// <summary>Collects a section.</summary>
        /// <exception cref="ArgumentNullException">Raised when <paramref name="section"/> is <see langword="null"/>.</exception>
        public void AddSection(SectionContribution section)
        {
            ArgumentNullException.ThrowIfNull(section);
            Sections.Add(section);
        }
    }
}
