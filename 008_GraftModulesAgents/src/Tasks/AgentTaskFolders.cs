using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

namespace Graft.Modules.Agents.Tasks;

/// <summary>
/// Where each known repository's task folder lives, per machine. The folders have the
/// same default for a fresh repository, but the user can point a repository elsewhere
/// and move the existing files along with the setting (see <see cref="Move"/>).
/// </summary>
public sealed partial class AgentTaskFolders
{
    public const string DefaultFolder = "docs/tasks";

    private const string FileName = "agent-task-folders.json";
    private const string AutoFileName = "agent-task-auto.json";
    private readonly string _file;
    private readonly string _autoFile;
    private readonly ILogger<AgentTaskFolders> _logger;
    private readonly System.Threading.Lock _gate = new();

    public AgentTaskFolders(string dataDirectory, ILogger<AgentTaskFolders> logger)
    {
        ArgumentException.ThrowIfNullOrEmpty(dataDirectory);
        ArgumentNullException.ThrowIfNull(logger);

        _file = Path.Combine(dataDirectory, FileName);
        _autoFile = Path.Combine(dataDirectory, AutoFileName);
        _logger = logger;
    }

    // Case-insensitive on Windows, case-sensitive elsewhere, so two repositories
    // differing only in case are not confused for one on Linux.
    private static StringComparer PathComparer =>
        OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    /// <summary>The repository's task board, or null when that repository is not in view.</summary>
    public AgentTaskBoard? BoardOf(string repositoryPath)
    {
        ArgumentException.ThrowIfNullOrEmpty(repositoryPath);

        // A folder that is stored but has been deleted from disk also gives null, not a board for
        // a missing directory.
        return Load().TryGetValue(repositoryPath, out var relative)
            && Resolve(repositoryPath, relative) is { } folder
            && Directory.Exists(folder)
                ? new AgentTaskBoard(folder)
                : null;
    }

    /// <summary>
    /// Sets up the repository's task folder: creates it along with the instructions file
    /// (an existing one is left as it is) and the backlog, remembers it, and lets
    /// git ignore it when asked.
    /// Null when the folder is not usable: empty, rooted, or escaping the repository.
    /// </summary>
    public AgentTaskBoard? Create(string repositoryPath, string relativeFolder, bool ignore, string instructions)
    {
        ArgumentException.ThrowIfNullOrEmpty(repositoryPath);
        ArgumentNullException.ThrowIfNull(relativeFolder);
        ArgumentNullException.ThrowIfNull(instructions);

        var relative = Normalize(relativeFolder);
        // Nothing is created or stored for an unusable folder.
        if (relative is null || Resolve(repositoryPath, relative) is not { } folder)
        {
            return null;
        }

        Directory.CreateDirectory(folder);
        var board = new AgentTaskBoard(folder);
        // A user-edited instructions file is never overwritten.
        if (!File.Exists(board.InstructionsPath))
        {
            File.WriteAllText(board.InstructionsPath, instructions);
        }

        board.WriteBacklog();

        // The read-modify-write of the folders file is done under the lock so concurrent callers
        // do not lose each other's entries.
        lock (_gate)
        {
            var folders = Load();
            folders[repositoryPath] = relative;
            Save(folders);
        }

        // Runs after saving, because SetIgnored only acts on repositories whose folder is stored.
        SetIgnored(repositoryPath, ignore);
        LogCreated(repositoryPath, relative, ignore);
        return board;
    }

    /// <summary>
    /// Points the repository at <paramref name="relativeFolder"/>; with
    /// <paramref name="moveFiles"/>, the existing folder is moved there first
    /// (creating the target's parent when it does not exist yet). Null, with nothing
    /// changed, when: the target is not usable, the repository has no folder yet or
    /// already uses that one, the target folder already holds files (nothing is
    /// overwritten), or the move fails (file locked, read-only file system, source
    /// vanished). The ignore setting moves with the path.
    /// </summary>
    public AgentTaskBoard? Move(string repositoryPath, string relativeFolder, bool moveFiles, string instructions)
    {
        ArgumentException.ThrowIfNullOrEmpty(repositoryPath);
        ArgumentNullException.ThrowIfNull(relativeFolder);
        ArgumentNullException.ThrowIfNull(instructions);

        var relative = Normalize(relativeFolder);
        // The comparison is ordinal: both values come out of Normalize, so the same folder always
        // gives the same string.
        if (relative is null
            || Resolve(repositoryPath, relative) is not { } target
            || !Load().TryGetValue(repositoryPath, out var oldRelative)
            || string.Equals(oldRelative, relative, StringComparison.Ordinal)
            || Resolve(repositoryPath, oldRelative) is not { } source)
        {
            return null;
        }

        // Read here, while the stored path is still the old one; after the save it would describe
        // the new folder.
        var ignored = IsIgnored(repositoryPath);

        if (moveFiles && Directory.Exists(source))
        {
            // Only an empty target may be replaced, so no file in it is ever overwritten by the
            // move.
            if (Directory.Exists(target) && Directory.EnumerateFileSystemEntries(target).Any())
            {
                return null;
            }

            try
            {
                // The parent of a target under the repository always exists as a path, so the
                // result is never null.
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // Directory.Move fails when the target exists, so an empty target is removed
                // first; the earlier check guarantees it holds nothing.
                if (Directory.Exists(target))
                {
                    Directory.Delete(target);
                }

                Directory.Move(source, target);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // The preference is not written yet and the ignore state is untouched,
                // so a repeated attempt behaves like the first.
                return null;
            }
        }

        // Unignoring before the path changes means the old folder's line is found and removed.
        // Done after the write, IsIgnored would look for the new folder and leave the old line in
        // .gitignore.
        SetIgnored(repositoryPath, false);
        lock (_gate)
        {
            var folders = Load();
            folders[repositoryPath] = relative;
            Save(folders);
        }

        // Also covers the case without moved files or without a source folder, so the returned
        // board always has a folder.
        Directory.CreateDirectory(target);
        var board = new AgentTaskBoard(target);
        if (!File.Exists(board.InstructionsPath))
        {
            File.WriteAllText(board.InstructionsPath, instructions);
        }

        board.WriteBacklog();
        // Restores the ignore state read before the move, now as a line for the new folder, so the
        // setting moves with the path.
        SetIgnored(repositoryPath, ignored);
        LogMoved(repositoryPath, oldRelative, relative, moveFiles);
        return board;
    }

    /// <summary>
    /// Whether the task folder is excluded from version control: a line in the
    /// repository's .gitignore naming the folder, with or without slashes.
    /// </summary>
    public bool IsIgnored(string repositoryPath)
    {
        ArgumentException.ThrowIfNullOrEmpty(repositoryPath);

        if (!Load().TryGetValue(repositoryPath, out var relative))
        {
            return false;
        }

        var ignore = Path.Combine(repositoryPath, ".gitignore");
        return File.Exists(ignore) && File.ReadAllLines(ignore)
            .Any(line => IsIgnoreLine(line, relative));
    }

    /// <summary>
    /// Adds or removes the ignore line of the task folder in `.gitignore`, creating
    /// the file when needed. Only for repositories whose folder is set up; nothing
    /// changes when the ignore state does not.
    /// </summary>
    public void SetIgnored(string repositoryPath, bool ignored)
    {
        ArgumentException.ThrowIfNullOrEmpty(repositoryPath);

        // Returning when the state already matches keeps a second add from writing a duplicate
        // line and keeps a removal from reading a .gitignore that may not exist.
        if (!Load().TryGetValue(repositoryPath, out var relative) || IsIgnored(repositoryPath) == ignored)
        {
            return;
        }

        var ignore = Path.Combine(repositoryPath, ".gitignore");
        var line = IgnoreLine(relative);
        if (ignored)
        {
            var existing = File.Exists(ignore) ? File.ReadAllText(ignore) : "";
            // Starts the new line on a line of its own when the file does not end with a newline;
            // an empty file needs no separator.
            var separator = existing.Length is 0 || existing.EndsWith('\n') ? "" : "\n";
            File.WriteAllText(ignore, existing + separator + line + "\n");
        }
        else
        {
            var content = File.ReadAllText(ignore);
            // Lines are split on "\n" after normalizing, then joined again with the file's own
            // ending, so a CRLF file stays CRLF.
            var eol = content.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
            // Blank lines are kept too, since IsIgnoreLine never matches them.
            var lines = content.ReplaceLineEndings("\n").Split('\n')
                .Where(l => !IsIgnoreLine(l, relative));
            File.WriteAllText(ignore, string.Join(eol, lines));
        }

        LogIgnoreChanged(repositoryPath, ignored);
    }

    // The ignored entry: the task folder anchored at the repository root.
    private static string IgnoreLine(string relative) => "/" + relative + "/";

    private static bool IsIgnoreLine(string line, string relative) =>
        string.Equals(line.Trim().Trim('/'), relative, StringComparison.Ordinal) && line.Trim().Length > 0;

    /// <summary>
    /// Forgets the repository's task folder and, with <paramref name="deleteFiles"/>,
    /// deletes it from the working tree (no longer ignoring it then). False when the
    /// repository has no folder, or when there is a folder to delete but deleting it
    /// failed - obstructed, locked, read-only: nothing is forgotten then, so the same
    /// call can be repeated once the folder can be deleted.
    /// </summary>
    public bool Remove(string repositoryPath, bool deleteFiles)
    {
        ArgumentException.ThrowIfNullOrEmpty(repositoryPath);

        if (!Load().TryGetValue(repositoryPath, out var relative))
        {
            return false;
        }

        if (deleteFiles)
        {
            if (Resolve(repositoryPath, relative) is { } folder && Directory.Exists(folder))
            {
                try
                {
                    Directory.Delete(folder, recursive: true);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    // Nothing freed: keep the ignore line, say so to the caller.
                    return false;
                }
            }

            // Runs only once the folder is gone or was never there, so a failed delete leaves the
            // ignore line in place.
            SetIgnored(repositoryPath, false);
        }

        // Forgetting the folder also drops its auto-assign settings; both files are changed under
        // the same lock.
        lock (_gate)
        {
            var folders = Load();
            folders.Remove(repositoryPath);
            Save(folders);

            var auto = LoadAuto();
            // The auto file is written only when an entry was actually removed.
            if (auto.Remove(repositoryPath))
            {
                SaveAuto(auto);
            }
        }

        LogRemoved(repositoryPath, deleteFiles);
        return true;
    }

    /// <summary>The repository's auto-assign settings (Off until switched on).</summary>
    public AgentAutoAssign AutoAssignOf(string repositoryPath)
    {
        ArgumentException.ThrowIfNullOrEmpty(repositoryPath);

        // Unknown repositories get the default value; nothing is stored for them.
        return LoadAuto().TryGetValue(repositoryPath, out var value) ? value : AgentAutoAssign.Off;
    }

    public void SetAutoAssign(string repositoryPath, AgentAutoAssign autoAssign)
    {
        ArgumentException.ThrowIfNullOrEmpty(repositoryPath);
        ArgumentNullException.ThrowIfNull(autoAssign);

        lock (_gate)
        {
            var all = LoadAuto();
            all[repositoryPath] = autoAssign with
            {
                // Between one session and eight.
                MaxSessions = Math.Clamp(autoAssign.MaxSessions, 1, AgentAutoAssign.MaxSessionsLimit),
            };
            SaveAuto(all);
        }
    }

    // Trimmed, slash-separated, no empty, "." or ".." segments left, never ".git": the
    // stored value is always a path some repository can have.
    private static string? Normalize(string relativeFolder)
    {
        var normalized = relativeFolder.Trim().Replace('\\', '/').Trim('/');
        // The rooted check uses the raw input, because trimming slashes would turn "/x" into the
        // relative "x". A colon is refused so a drive-relative path such as "C:x" cannot pass.
        if (normalized.Length is 0 || Path.IsPathRooted(relativeFolder.Trim()) || normalized.Contains(':'))
        {
            return null;
        }

        var segments = normalized.Split('/').Select(s => s.Trim()).ToArray();
        // Segments are trimmed for the check and for the result, so "a/ b" is stored as "a/b" and
        // "a/ /b" is refused. ".git" is compared case-insensitively at any depth.
        return segments.Any(s => s.Length is 0 || s is "." or ".." || s.Equals(".git", StringComparison.OrdinalIgnoreCase))
            ? null
            : string.Join('/', segments);
    }

    // The folder under the repository, null when it is the repository itself, the path
    // escapes it (for example C:\... next to D:\...) or is rooted in another way.
    private static string? Resolve(string repositoryPath, string relative)
    {
        try
        {
            var root = Path.GetFullPath(repositoryPath);
            var folder = Path.GetFullPath(Path.Combine(root, relative));
            var from = Path.GetRelativePath(root, folder);
            // A relative path of "." means the folder is the repository itself; one starting with
            // ".." escapes it. A rooted relative path means no relative path exists, as between
            // two drives.
            return from is "." || from.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(from)
                ? null
                : folder;
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }

    private Dictionary<string, string> Load()
    {
        try
        {
            if (File.Exists(_file))
            {
                // The loaded entries are copied into a dictionary with the platform's path
                // comparer; the deserialized one would compare keys case-sensitively everywhere.
                return new Dictionary<string, string>(
                    JsonSerializer.Deserialize(File.ReadAllText(_file), FoldersJsonContext.Default.DictionaryStringString) ?? [],
                    PathComparer);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // Unreadable: treated as empty.
        }

        return new Dictionary<string, string>(PathComparer);
    }

    private Dictionary<string, AgentAutoAssign> LoadAuto()
    {
        try
        {
            if (File.Exists(_autoFile))
            {
                return new Dictionary<string, AgentAutoAssign>(
                    JsonSerializer.Deserialize(File.ReadAllText(_autoFile), FoldersJsonContext.Default.DictionaryStringAgentAutoAssign) ?? [],
                    PathComparer);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // Unreadable: treated as empty, like the folders.
        }

        return new Dictionary<string, AgentAutoAssign>(PathComparer);
    }

    private void SaveAuto(Dictionary<string, AgentAutoAssign> auto)
    {
        // Creates the data directory on first write, so a fresh machine needs no setup.
        Directory.CreateDirectory(Path.GetDirectoryName(_autoFile)!);
        File.WriteAllText(
            _autoFile,
            JsonSerializer.Serialize(auto, FoldersJsonContext.Default.DictionaryStringAgentAutoAssign));
    }

    private void Save(Dictionary<string, string> folders)
    {
        // Creates the data directory on first write, so a fresh machine needs no setup.
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        File.WriteAllText(
            _file,
            JsonSerializer.Serialize(folders, FoldersJsonContext.Default.DictionaryStringString));
    }

    [LoggerMessage(EventId = 9120, EventName = "Agents.TaskFolderCreated", Level = LogLevel.Information, Message = "Task folder of {RepositoryPath} set up at {Folder} (ignored by git: {Ignored})")]
    private partial void LogCreated(string repositoryPath, string folder, bool ignored);

    [LoggerMessage(EventId = 9121, EventName = "Agents.TaskFolderIgnoreChanged", Level = LogLevel.Information, Message = "Task folder of {RepositoryPath} is now ignored by git: {Ignored}")]
    private partial void LogIgnoreChanged(string repositoryPath, bool ignored);

    [LoggerMessage(EventId = 9122, EventName = "Agents.TaskFolderRemoved", Level = LogLevel.Information, Message = "Task tracking of {RepositoryPath} removed (files deleted: {Deleted})")]
    private partial void LogRemoved(string repositoryPath, bool deleted);

    [LoggerMessage(EventId = 9123, EventName = "Agents.TaskFolderMoved", Level = LogLevel.Information, Message = "Task folder of {RepositoryPath} changed from {OldFolder} to {NewFolder} (files moved: {Moved})")]
    private partial void LogMoved(string repositoryPath, string oldFolder, string newFolder, bool moved);

    [JsonSerializable(typeof(Dictionary<string, string>))]
    [JsonSerializable(typeof(Dictionary<string, AgentAutoAssign>))]
    [JsonSourceGenerationOptions(WriteIndented = true)]
    private sealed partial class FoldersJsonContext : JsonSerializerContext;
}
