using Graft.Core.Text;
using Microsoft.Extensions.Logging;

namespace Graft.Core.Formats.Plugins;

/// <summary>
/// Turns a plugin folder (or its <c>plugin.json</c>) into a format. Never throws for a bad
/// folder: the problem comes back as text, so one broken plugin never stops the others.
/// </summary>
public static partial class PluginLoader
{
    /// <param name="path">A plugin folder, or the path of its <c>plugin.json</c>.</param>
    public static (ExternalParserFormat? Format, string? Problem) LoadOne(string path, ParserOrigin origin, ILoggerFactory loggerFactory)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        ArgumentNullException.ThrowIfNull(loggerFactory);
        ILogger logger = loggerFactory.CreateLogger(typeof(PluginLoader).FullName!);

        string manifestPath = Directory.Exists(path) ? Path.Combine(path, PluginManifest.FileName) : path;
        string directory = Path.GetDirectoryName(Path.GetFullPath(manifestPath))!;
        string json;
        try
        {
            json = File.ReadAllText(manifestPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LogRefused(logger, manifestPath, ex.Message);
            return (null, Texts.Format("Formats.PluginLoader.1", manifestPath));
        }

        var (manifest, error) = PluginManifest.Parse(json, directory);
        if (manifest is null)
        {
            LogRefused(logger, manifestPath, error!);
            return (null, error);
        }

        // The program must be one of the folder's own files: what the folder holds is what runs.
        string program = Path.GetFullPath(Path.Combine(directory, manifest.Command));
        if (!program.StartsWith(directory + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(program))
        {
            LogRefused(logger, manifestPath, manifest.Command);
            return (null, Texts.Format("Formats.PluginLoader.2", manifest.Id, manifest.Command));
        }

        return (new ExternalParserFormat(manifest, program, origin, loggerFactory.CreateLogger<ExternalParserFormat>()), null);
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "Plugin {Path} refused: {Problem}")]
    private static partial void LogRefused(ILogger logger, string path, string problem);
}
