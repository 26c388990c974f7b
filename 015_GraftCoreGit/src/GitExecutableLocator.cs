using Microsoft.Extensions.Logging;

namespace Graft.Core.Git;

/// <summary>
/// Finds the git executable — the configured path when one is set, otherwise the one found in
/// PATH — without executing anything: existence, executability and (on Windows) the executable
/// extension are checked against the file system.
/// </summary>
public sealed partial class GitExecutableLocator
{
    private static readonly string[] _imageExtensions = [".exe", ".com"];

    private readonly ILogger<GitExecutableLocator> _logger;
    private readonly Func<string, string?> _getEnvironmentVariable;

    public GitExecutableLocator(ILogger<GitExecutableLocator> logger)
        : this(logger, Environment.GetEnvironmentVariable)
    {
    }

    // Seam for tests: a fake PATH without touching the process environment.
    internal GitExecutableLocator(ILogger<GitExecutableLocator> logger, Func<string, string?> getEnvironmentVariable)
    {
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(getEnvironmentVariable);

        _logger = logger;
        _getEnvironmentVariable = getEnvironmentVariable;
    }

    /// <summary>
    /// Locates the installed git. <paramref name="configuredPath"/> is a file path or a bare
    /// command name in PATH; null, empty or white space means "let the system find git".
    /// A configured path that does not resolve is <see cref="GitExecutableSource.NotFound"/>
    /// with a message naming that path — it is never silently replaced.
    /// </summary>
    public GitExecutableLocation Locate(string? configuredPath)
    {
        if (!string.IsNullOrWhiteSpace(configuredPath))
        {
            var trimmed = configuredPath.Trim();
            // A value holding a separator is taken as a file path; a bare name such as "git" is
            // searched in PATH like the default.
            var found = trimmed.Contains(Path.DirectorySeparatorChar)
                    || trimmed.Contains(Path.AltDirectorySeparatorChar)
                ? FindFile(trimmed)
                : FindInPath(trimmed);

            if (found is null)
            {
                LogNotFound(trimmed);
                return new GitExecutableLocation(
                    GitExecutableSource.NotFound,
                    null,
                    $"The git executable from the settings was not found: {trimmed}");
            }

            LogLocated(found, GitExecutableSource.Configured);
            // A configured path bypasses PreferDirectBinary, so the file the settings name is used
            // exactly as it is.
            return new GitExecutableLocation(GitExecutableSource.Configured, found, found);
        }

        var foundInPath = FindInPath("git");
        if (foundInPath is null)
        {
            LogNotFound("git");
            return new GitExecutableLocation(
                GitExecutableSource.NotFound,
                null,
                "git was not found in PATH. Install git or set its path in the settings.");
        }

        // Only a PATH result is redirected to the binary behind the launcher.
        foundInPath = PreferDirectBinary(foundInPath);

        LogLocated(foundInPath, GitExecutableSource.Path);
        return new GitExecutableLocation(GitExecutableSource.Path, foundInPath, foundInPath);
    }

    // On Windows, a git.exe found in PATH inside the install's 'cmd' directory is a launcher. The
    // binary behind it is preferred when it exists under the install root, looked up in mingw64,
    // then clangarm64, then mingw32.
    private static string PreferDirectBinary(string path)
    {
        if (!OperatingSystem.IsWindows())
        {
            return path;
        }

        string? directory;
        try
        {
            // GetDirectoryName can throw on a malformed path; the launcher path is then kept as
            // found.
            directory = Path.GetDirectoryName(path);
        }
        catch (ArgumentException)
        {
            return path;
        }

        if (directory is null
            || !string.Equals(Path.GetFileName(directory), "cmd", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(Path.GetFileName(path), "git.exe", StringComparison.OrdinalIgnoreCase))
        {
            return path;
        }

        var gitRoot = Path.GetDirectoryName(directory);
        if (gitRoot is null)
        {
            return path;
        }

        foreach (var subdirectory in new[] { "mingw64", "clangarm64", "mingw32" })
        {
            var candidate = Path.Combine(gitRoot, subdirectory, "bin", "git.exe");
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        return path;
    }

    internal static bool IsExecutableFile(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return false;
            }

            // Windows has no executable bit, so existence is enough there; elsewhere any one of
            // the user, group or other execute bits counts, without checking which applies to this
            // process.
            return OperatingSystem.IsWindows() ? true : (File.GetUnixFileMode(path) &
                (UnixFileMode.OtherExecute | UnixFileMode.GroupExecute | UnixFileMode.UserExecute)) != 0;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }

    // Searches PATH in its own order; only rooted entries are used, so there is no implicit
    // current-directory lookup.
    private string? FindInPath(string name)
    {
        var path = _getEnvironmentVariable("PATH");
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }

        foreach (var rawDirectory in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            // PATH entries may be padded or quoted; both are stripped before the rooted check.
            var directory = rawDirectory.Trim().Trim('"');
            // Relative entries, including ".", would resolve against the current directory, so
            // they are skipped.
            if (!Path.IsPathRooted(directory))
            {
                continue;
            }

            string candidate;
            try
            {
                // Path.Combine can throw on invalid characters in an entry; such an entry is
                // skipped rather than ending the search.
                candidate = Path.Combine(directory, name);
            }
            catch (ArgumentException)
            {
                continue;
            }

            var found = FindFile(candidate);
            if (found is not null)
            {
                return found;
            }
        }

        return null;
    }

    // Returns the full path of the first candidate that is an executable file. On Windows the
    // path as given is tried first when it already carries an image extension, then the path
    // with each image extension appended.
    private string? FindFile(string path)
    {
        foreach (var candidate in Candidates(path))
        {
            if (IsExecutableFile(candidate))
            {
                // GetFullPath turns a relative configured path into an absolute one, resolved
                // against the current directory.
                return Path.GetFullPath(candidate);
            }
        }

        return null;
    }

    private IEnumerable<string> Candidates(string path)
    {
        if (!OperatingSystem.IsWindows())
        {
            yield return path;
            yield break;
        }

        // A name that already ends in .exe or .com is tried as given, so "git.exe" is found before
        // "git.exe.exe" is tried.
        if (_imageExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase))
        {
            yield return path;
        }

        foreach (var extension in ImageExtensions())
        {
            yield return path + extension;
        }
    }

    // Image-file extensions from PATHEXT, in its order; '.exe' alone when it is unset or names
    // none of them.
    private List<string> ImageExtensions()
    {
        var result = new List<string>();
        var pathExt = _getEnvironmentVariable("PATHEXT");
        if (!string.IsNullOrEmpty(pathExt))
        {
            foreach (var extension in pathExt.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                // Only .exe and .com from PATHEXT are kept, so script types such as .bat or .cmd
                // are never chosen; with PATHEXT ".COM;.EXE" the .com file wins when both exist.
                if (_imageExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase))
                {
                    result.Add(extension);
                }
            }
        }

        return result.Count > 0 ? result : [".exe"];
    }

    [LoggerMessage(EventId = 1100, EventName = "Git.ExecutableLocated", Level = LogLevel.Debug,
        Message = "Found git at {Path} (source {Source})")]
    private partial void LogLocated(string path, GitExecutableSource source);

    [LoggerMessage(EventId = 1101, EventName = "Git.ExecutableNotFound", Level = LogLevel.Warning,
        Message = "git executable not found: {Requested}")]
    private partial void LogNotFound(string requested);
}

/// <summary>
/// Where the git executable came from and where it is.
/// </summary>
public sealed record GitExecutableLocation(GitExecutableSource Source, string? Path, string? Message)
{
    /// <summary>True when a git executable was located.</summary>
    public bool Found => Path is not null;
}
