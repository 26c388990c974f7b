using System.Globalization;
using Microsoft.Extensions.Logging;

namespace Graft.Core.Git;

/// <summary>
/// Reads the branches of a repository: one <c>git for-each-ref</c> enumerates the local and remote
/// branches with their tip commits, the names of the current branch and of the remote default branch,
/// and the ahead/behind figures are computed in parallel per branch with an upstream
/// (<c>git rev-list --left-right --count</c>)
/// </summary>
public sealed partial class GitBranchReader(
    GitProcessRunner runner,
    ILogger<GitBranchReader> logger)
{
    /// <summary>The full ref name of a local branch</summary>
    internal const string LocalPrefix = "refs/heads/";

    /// <summary>The full ref name of a remote-tracking branch</summary>
    internal const string RemotePrefix = "refs/remotes/";

    private const string TagPrefix = "refs/tags/";

    private readonly GitProcessRunner _runner = runner ?? throw new ArgumentNullException(nameof(runner));
    private readonly ILogger<GitBranchReader> _logger = logger ?? throw new ArgumentNullException(nameof(logger));

    /// <summary>
    /// Reads the branches of the repository
    /// </summary>
    /// <param name="repositoryPath">Working directory within the repository</param>
    /// <param name="cancellationToken">Cancels the read</param>
    public async Task<GitBranchSnapshot> ReadAsync(string repositoryPath, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);
        var started = System.Diagnostics.Stopwatch.GetTimestamp();
        var current = await ReadCurrentBranchAsync(repositoryPath, cancellationToken).ConfigureAwait(false);
        var refs = await _runner.RunAsync(new GitCommand
        {
            Arguments = ["for-each-ref", "--sort=refname",
                "--format=%(refname)%00%(objectname)%00%(upstream)%00%(symref)",
                LocalPrefix.TrimEnd('/'), RemotePrefix.TrimEnd('/'), TagPrefix.TrimEnd('/')],
            WorkingDirectory = repositoryPath,
            IsBackgroundRead = true
        }, cancellationToken).ConfigureAwait(false);
        if (!refs.Succeeded)
        {
            LogFailed(repositoryPath, refs.ExitCode, refs.TimedOut);
            throw new GitCommandFailedException(
                $"git for-each-ref failed (exit code {refs.ExitCode}): {refs.StandardError}", refs);
        }

        var tracked = new List<(int Index, GitBranchInfo Branch)>();
        var local = new List<GitBranchInfo>();
        var remote = new List<GitBranchInfo>();
        var tags = new List<string>();
        var lines = refs.StandardOutputText.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // the remote branch that the remote's HEAD points to
        var defaultRemote = FindDefaultRemoteBranch(lines);
        foreach (var line in lines)
        {
            var fields = line.TrimEnd('\r').Split('\0');
            // Four fields match the four %(…) parts of the format separated by %00; any other
            // count means the format and the parser no longer agree.
            if (fields.Length != 4) throw new System.IO.InvalidDataException($"Unexpected for-each-ref line: {line}");
            var refName = fields[0];
            var objectName = fields[1];
            var upstream = fields[2];
            // %(symref) is filled only for a symbolic reference, a remote HEAD
            var symref = fields[3];
            if (refName.StartsWith(LocalPrefix, StringComparison.Ordinal))
            {
                var name = refName[LocalPrefix.Length..];
                // Only the short name, for example "origin/main" from refs/remotes/origin/main, is
                // kept, since WithTrackingAsync adds the prefix back when it counts.
                var upstreamName = upstream.StartsWith(RemotePrefix, StringComparison.Ordinal)
                    ? upstream[RemotePrefix.Length..]
                    : null; // an upstream outside refs/remotes/ is not displayed
                var branch = new GitBranchInfo
                {
                    Name = name,
                    IsRemote = false,
                    IsCurrent = name == current,
                    Upstream = upstreamName,
                    CommitHash = objectName
                };
                // only a branch with an upstream needs the round-trip; the rest goes on without one
                if (upstreamName != null) tracked.Add((local.Count, branch));
                local.Add(branch);
            }
            else if (refName.StartsWith(TagPrefix, StringComparison.Ordinal))
            {
                tags.Add(refName[TagPrefix.Length..]);
            }
            else if (refName.StartsWith(RemotePrefix, StringComparison.Ordinal) && symref.Length == 0)
            {
                var name = refName[RemotePrefix.Length..];
                remote.Add(new GitBranchInfo
                {
                    Name = name,
                    IsRemote = true,
                    CommitHash = objectName,
                    IsDefault = name == defaultRemote
                });
            }
        }

        // one rev-list round-trip per branch with an upstream, at most eight at a time
        var withTracking = new GitBranchInfo[local.Count];
        // Each task writes only its own slot, the index the branch had in local, so no lock is
        // needed; a cancelled token stops the loop and ReadAsync throws.
        await Parallel.ForEachAsync(tracked, new ParallelOptions
        {
            MaxDegreeOfParallelism = 8,
            CancellationToken = cancellationToken
        }, async (item, token) =>
        {
            withTracking[item.Index] = await WithTrackingAsync(repositoryPath, item.Branch, token).ConfigureAwait(false);
        }).ConfigureAwait(false);
        // Branches without an upstream leave a null slot in withTracking, so they keep their
        // original entry; the order of the local list stays the one for-each-ref sorted by
        // refname.
        for (var i = 0; i < local.Count; i++) local[i] = withTracking[i] ?? local[i];
        var elapsed = System.Diagnostics.Stopwatch.GetElapsedTime(started);
        LogRead(repositoryPath, local.Count, remote.Count, current ?? "(detached)", elapsed.TotalMilliseconds);
        return new GitBranchSnapshot([.. local, .. remote], current) { Tags = tags };
    }
    /// <summary>
    /// The remote branch that <c>refs/remotes/&lt;remote&gt;/HEAD</c> points to, or <see langword="null"/>
    /// when none of the lines describes one; <c>origin</c> wins when several remotes are present
    /// </summary>
    private static string? FindDefaultRemoteBranch(string[] lines)
    {
        var targets = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var line in lines)
        {
            var fields = line.TrimEnd('\r').Split('\0');
            if (fields.Length != 4) continue;
            var refName = fields[0];
            var symref = fields[3];
            if (refName.StartsWith(RemotePrefix, StringComparison.Ordinal)
                && symref.StartsWith(RemotePrefix, StringComparison.Ordinal)
                && refName.EndsWith("/HEAD", StringComparison.Ordinal))
            {
                // The key is the remote name and the value is the target's short name; for example
                // refs/remotes/origin/HEAD pointing at refs/remotes/origin/main stores "origin" →
                // "origin/main".
                targets[refName[RemotePrefix.Length..^"/HEAD".Length]] = symref[RemotePrefix.Length..];
            }
        }
        // With several remotes and no origin among them there is no single answer, so the result
        // is null and no remote branch is marked as the default.
        return targets.TryGetValue("origin", out var origin) ? origin
            : targets.Count == 1 ? targets.Values.First()
            : null;
    }
    /// <summary>
    /// The short name of the current branch, or <see langword="null"/> on a detached HEAD
    /// </summary>
    private async Task<string?> ReadCurrentBranchAsync(string repositoryPath, CancellationToken cancellationToken)
    {
        var result = await _runner.RunAsync(new GitCommand
        {
            Arguments = ["symbolic-ref", "--quiet", "HEAD"],
            WorkingDirectory = repositoryPath,
            IsBackgroundRead = true
        }, cancellationToken).ConfigureAwait(false);
        // symbolic-ref --quiet exits with 1 when HEAD is not symbolic; a timeout can carry the
        // same exit code, so it is still treated as a failure.
        if (result.ExitCode == 1 && !result.TimedOut) return null; // detached HEAD
        if (!result.Succeeded)
        {
            LogFailed(repositoryPath, result.ExitCode, result.TimedOut);
            throw new GitCommandFailedException(
                $"git symbolic-ref failed (exit code {result.ExitCode}): {result.StandardError}", result);
        }
        var name = result.StandardOutputText.Trim();
        // Outside refs/heads/ the full ref name is kept as it is, and it then never matches a
        // local branch name.
        return name.StartsWith(LocalPrefix, StringComparison.Ordinal) ? name[LocalPrefix.Length..] : name;
    }
    /// <summary>
    /// Computes how far the branch is ahead of its upstream and how far behind it is, counting the commits
    /// reachable from the tip but not from the upstream and vice versa
    /// </summary>
    private async Task<GitBranchInfo> WithTrackingAsync(
        string repositoryPath, GitBranchInfo branch, CancellationToken cancellationToken)
    {
        if (branch.Upstream is null) return branch;
        var counted = await _runner.RunAsync(new GitCommand
        {
            Arguments = ["rev-list", "--left-right", "--count",
                $"{LocalPrefix}{branch.Name}...{RemotePrefix}{branch.Upstream}"],
            WorkingDirectory = repositoryPath,
            IsBackgroundRead = true
        }, cancellationToken).ConfigureAwait(false);
        // A failing rev-list, for example when the upstream ref no longer exists, marks the branch
        // instead of failing the whole read.
        if (!counted.Succeeded) return branch with { UpstreamGone = true };
        // --count puts "<ahead>\t<behind>" on a single line
        var fields = counted.StandardOutputText.Split(['\t', ' ', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries);
        // NumberStyles.None allows digits only, with no sign or whitespace, so a negative or
        // otherwise malformed count is rejected; an int overflow also makes TryParse fail.
        if (fields.Length != 2 || !int.TryParse(fields[0], NumberStyles.None, CultureInfo.InvariantCulture, out var ahead)
            || !int.TryParse(fields[1], NumberStyles.None, CultureInfo.InvariantCulture, out var behind))
        {
            throw new System.IO.InvalidDataException(
                $"Unexpected rev-list --count output for {branch.Name}: {counted.StandardOutputText}");
        }
        return branch with { Ahead = ahead, Behind = behind };
    }
    [LoggerMessage(EventId = 1750, EventName = "Git.BranchesRead", Level = LogLevel.Debug,
        Message = "Branches of {RepositoryPath}: {LocalCount} local, {RemoteCount} remote, current {Current}, {ElapsedMs} ms")]
    private partial void LogRead(string repositoryPath, int localCount, int remoteCount, string current, double elapsedMs);
    [LoggerMessage(EventId = 1751, EventName = "Git.BranchesFailed", Level = LogLevel.Error,
        Message = "Reading the branches of {RepositoryPath} failed (exit code {ExitCode}, timed out {TimedOut})")]
    private partial void LogFailed(string repositoryPath, int exitCode, bool timedOut);
}
