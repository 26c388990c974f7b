using Graft.Application.Modules;
using Graft.Gui.Services;
using Microsoft.Extensions.Logging;

namespace Graft.Gui.Themes;

/// <summary>
/// Feeds the <see cref="ThemeCatalog"/> with the themes that the modules supply, and refreshes
/// their set every time the host changes the modules. A file whose reading fails does not take
/// the whole set down.
/// </summary>
public sealed partial class ModuleThemes
{
    /// <summary>
    /// How large a theme manifest may be. This is a small hand-made JSON
    /// file. Without a bound, a module could point a path at a huge or
    /// never-ending file and the whole application would freeze in the
    /// refresh, which the UI thread waits on.
    /// </summary>
    private const long MaxFileBytes = 1024 * 1024;

    private readonly ModuleHost modules;
    private readonly ThemeCatalog catalog;
    private readonly ILogger<ModuleThemes> logger;

    /// <summary>
    /// Wire the module host to the catalog, so that a change of the modules refreshes the themes.
    /// </summary>
    /// <param name="modules">The module host.</param>
    /// <param name="catalog">The catalog of the themes.</param>
    /// <param name="dispatcher">The dispatcher. The modules change off of the UI thread.</param>
    /// <param name="logger">The sink of the refreshes.</param>
    public ModuleThemes(
        ModuleHost modules,
        ThemeCatalog catalog,
        IUiDispatcher dispatcher,
        ILogger<ModuleThemes> logger)
    {
        this.modules = modules ?? throw new ArgumentNullException(nameof(modules));
        this.catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        ArgumentNullException.ThrowIfNull(dispatcher);
        // Apply runs on the UI thread, as the catalog and the views are read there.
        modules.Changed += (_, _) => dispatcher.Post(this.Apply);
    }

    /// <summary>Refresh the catalog out of the enabled modules.</summary>
    public void Apply()
    {
        var manifests = new List<string>();
        // A disabled module or one with a problem supplies no themes.
        foreach (ModuleInfo module in this.modules.Modules.Where(m => m.IsEnabled && m.Problem is null))
        {
            foreach (string file in module.Themes)
            {
                try
                {
                    // A file that is too big or cannot be read is skipped, and named.
                    if (new FileInfo(file).Length > MaxFileBytes)
                    {
                        this.LogSkipped(module.Id, file, "the file is too big");
                        continue;
                    }

                    manifests.Add(File.ReadAllText(file));
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    this.LogSkipped(module.Id, file, exception.Message);
                }
            }
        }

        // The catalog gets every manifest that could be read at once, and gives back why each
        // rejected one was not used.
        foreach (string reason in this.catalog.SetModuleThemes(manifests))
        {
            this.LogInvalid(reason);
        }
    }

    [LoggerMessage(8105, LogLevel.Warning, "Theme of module {ModuleId} skipped ({File}): {Reason}",
        EventName = "Gui.ModuleThemeSkipped")]
    private partial void LogSkipped(string moduleId, string file, string reason);

    [LoggerMessage(8106, LogLevel.Warning, "Module theme not used: {Reason}", EventName = "Gui.ModuleThemeInvalid")]
    private partial void LogInvalid(string reason);
}
