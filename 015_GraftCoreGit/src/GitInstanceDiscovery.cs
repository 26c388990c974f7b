/*
 * Builds candidate git paths: first each absolute PATH entry joined with the platform's executable
 * name, then fixed install folders for Windows, macOS or Linux. Every candidate that exists as an
 * executable file is checked with a fresh GitProcessRunner and GitInstallationChecker. A candidate
 * whose canonical path was already seen is dropped, so a PATH entry and an install folder pointing
 * at the same file give one GitInstance, with the origin of whichever came first. ValidateAsync
 * runs the same check on one user-given path without that deduplication. File system, platform and
 * environment come in through the internal constructor so tests can replace them.
 */
using Microsoft.Extensions.Logging;

namespace Graft.Core.Git;

/// <summary>
/// Lists the git executables on this machine: every <c>git</c> on PATH and the usual install places
/// of the platform, each run once for its version. Paths that lead to one file are listed once.
/// </summary>
public sealed partial class GitInstanceDiscovery
{
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<GitInstanceDiscovery> _logger;
    private readonly IGitDiscoveryFileSystem _fileSystem;
    private readonly GitHostPlatform _platform;
    private readonly Func<string, string?> _getEnvironmentVariable;

    public GitInstanceDiscovery(ILoggerFactory loggerFactory)
        : this(loggerFactory, new PhysicalGitDiscoveryFileSystem(), CurrentPlatform(), Environment.GetEnvironmentVariable)
    {
    }

    // Seam for tests: another file system, platform and environment than the machine's.
    internal GitInstanceDiscovery(
        ILoggerFactory loggerFactory,
        IGitDiscoveryFileSystem fileSystem,
        GitHostPlatform platform,
        Func<string, string?> getEnvironmentVariable)
    {
        ArgumentNullException.ThrowIfNull(loggerFactory);
        ArgumentNullException.ThrowIfNull(fileSystem);
        ArgumentNullException.ThrowIfNull(getEnvironmentVariable);
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<GitInstanceDiscovery>();
        _fileSystem = fileSystem;
        _platform = platform;
        _getEnvironmentVariable = getEnvironmentVariable;
    }

    /// <summary>Finds and checks every git executable; PATH's first, then the install places.</summary>
    public async Task<IReadOnlyList<GitInstance>> DiscoverAsync(CancellationToken cancellationToken = default)
    {
        var found = new List<GitInstance>();
        // Only on Linux are paths compared case-sensitively; elsewhere C:\Git\cmd\git.exe and
        // c:\git\cmd\GIT.EXE count as one.
        var seen = new HashSet<string>(
            _platform == GitHostPlatform.Linux ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase);
        foreach (var (path, origin) in Candidates())
        {
            if (!_fileSystem.IsExecutableFile(path))
            {
                continue;
            }

            // The set holds resolved paths, but the check and the returned GitInstance keep the
            // candidate's own spelling.
            var canonical = CanonicalPath.Resolve(path);
            if (!seen.Add(canonical))
            {
                continue;
            }

            // Checks are awaited one at a time, so total time grows with each distinct executable,
            // each bounded by the checker's timeout.
            found.Add(await CheckAsync(path, origin, cancellationToken).ConfigureAwait(false));
        }

        LogDiscovered(found.Count, found.Count(i => i.MeetsMinimum));
        return found;
    }

    /// <summary>Checks an executable the user named.</summary>
    public Task<GitInstance> ValidateAsync(string path, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(path);
        // Only null throws; an empty or blank path, or one that is not an executable file, comes
        // back as NotFound with a null Path instead of being run.
        if (string.IsNullOrWhiteSpace(path) || !_fileSystem.IsExecutableFile(path))
        {
            LogNotExecutable(path);
            return Task.FromResult(new GitInstance(
                null,
                GitInstanceOrigin.Manual,
                null,
                new GitInstallation(GitInstallationStatus.NotFound, null, "No executable file at " + path)));
        }

        // A relative path is made absolute against the current directory, so the instance records
        // where it was found.
        return CheckAsync(Path.GetFullPath(path), GitInstanceOrigin.Manual, cancellationToken);
    }

    private async Task<GitInstance> CheckAsync(string path, GitInstanceOrigin origin, CancellationToken cancellationToken)
    {
        // Each path gets its own runner, since GitProcessRunner is bound to one executable path.
        var runner = new GitProcessRunner(path, _loggerFactory.CreateLogger<GitProcessRunner>());
        var installation = await new GitInstallationChecker(runner, _loggerFactory.CreateLogger<GitInstallationChecker>())
            .CheckAsync(cancellationToken).ConfigureAwait(false);
        // Version is null unless the check reached TooOld or Ready.
        return new GitInstance(path, origin, installation.Version, installation);
    }

    private IEnumerable<(string Path, GitInstanceOrigin Origin)> Candidates()
    {
        var name = _platform == GitHostPlatform.Windows ? "git.exe" : "git";
        // An unset PATH yields no PATH candidates; empty and blank segments are dropped by the
        // split options.
        foreach (var directory in (_getEnvironmentVariable("PATH") ?? string.Empty)
                     .Split(System.IO.Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Relative entries would resolve against the current directory.
            var unquoted = directory.Trim('"');
            // Quotes are stripped before the rooted test, since a PATH entry such as "C:\Program
            // Files\Git\cmd" may be quoted.
            if (System.IO.Path.IsPathRooted(unquoted))
            {
                yield return (System.IO.Path.Combine(unquoted, name), GitInstanceOrigin.Path);
            }
        }

        switch (_platform)
        {
            case GitHostPlatform.Windows:
                // ProgramFiles and ProgramW6432 can name the same folder; the canonical-path set
                // in DiscoverAsync keeps that to one entry.
                foreach (var programFiles in new[] { "ProgramFiles", "ProgramW6432", "ProgramFiles(x86)" })
                {
                    if (_getEnvironmentVariable(programFiles) is { Length: > 0 } root)
                    {
                        yield return (System.IO.Path.Combine(root, "Git", "cmd", "git.exe"), GitInstanceOrigin.GitForWindows);
                    }
                }

                if (_getEnvironmentVariable("LOCALAPPDATA") is { Length: > 0 } local)
                {
                    yield return (System.IO.Path.Combine(local, "Programs", "Git", "cmd", "git.exe"), GitInstanceOrigin.GitForWindows);
                    // GitHub Desktop keeps its own git in each versioned app folder.
                    var desktop = System.IO.Path.Combine(local, "GitHubDesktop");
                    // Ordering is by characters, not version numbers: app-3.9.0 comes before
                    // app-3.10.0.
                    foreach (var app in _fileSystem.SubdirectoriesStartingWith(desktop, "app-").OrderDescending(StringComparer.Ordinal))
                    {
                        yield return (System.IO.Path.Combine(app, "resources", "app", "git", "cmd", "git.exe"), GitInstanceOrigin.GitHubDesktop);
                    }
                }

                break;
            case GitHostPlatform.MacOS:
                // /opt/homebrew is Homebrew's prefix on Apple silicon and /usr/local on Intel
                // Macs; the system git is tried last.
                yield return ("/opt/homebrew/bin/git", GitInstanceOrigin.Homebrew);
                yield return ("/usr/local/bin/git", GitInstanceOrigin.Homebrew);
                yield return ("/usr/bin/git", GitInstanceOrigin.System);
                break;
            default:
                yield return ("/usr/bin/git", GitInstanceOrigin.System);
                yield return ("/usr/local/bin/git", GitInstanceOrigin.System);
                yield return ("/home/linuxbrew/.linuxbrew/bin/git", GitInstanceOrigin.Homebrew);
                break;
        }
    }

    /// <summary>
    /// Every OS other than Windows and macOS is treated as Linux, which also makes path comparison
    /// case-sensitive.
    /// </summary>
    private static GitHostPlatform CurrentPlatform() =>
        OperatingSystem.IsWindows() ? GitHostPlatform.Windows
        : OperatingSystem.IsMacOS() ? GitHostPlatform.MacOS
        : GitHostPlatform.Linux;

    [LoggerMessage(EventId = 1130, EventName = "Git.InstancesDiscovered", Level = LogLevel.Debug,
        Message = "Git discovery found {Count} executables, {UsableCount} usable")]
    private partial void LogDiscovered(int count, int usableCount);

    [LoggerMessage(EventId = 1131, EventName = "Git.InstanceNotExecutable", Level = LogLevel.Debug,
        Message = "No executable git at {Path}")]
    private partial void LogNotExecutable(string path);
}
