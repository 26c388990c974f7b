using System.Text.RegularExpressions;
using Graft.Core.Text;
using Microsoft.Extensions.Logging;

namespace Graft.Core.Git.Submodules;

/// <summary>
/// Operations on a repository's submodules, built on the <c>git submodule</c> commands. Listing is
/// read-only; <see cref="UpdateAsync"/> and <see cref="SyncAsync"/> run commands that write the
/// repository.
/// <para>
/// Update and sync take an explicit path list. Pathspecs are passed after <c>--</c> with <c>/</c> separators.
/// </para>
/// </summary>
public sealed partial class GitSubmoduleOperations
{
    /// <summary>
    /// Timeout for <c>update</c> and <c>sync</c>, which may fetch over the network and can run long.
    /// Listing uses the runner's default.
    /// </summary>
    private static readonly TimeSpan _updateTimeout = TimeSpan.FromMinutes(10);

    private readonly GitProcessRunner _runner;
    private readonly ILogger<GitSubmoduleOperations> _logger;

    /// <summary>Creates the operator.</summary>
    public GitSubmoduleOperations(GitProcessRunner runner, ILogger<GitSubmoduleOperations> logger)
    {
        ArgumentNullException.ThrowIfNull(runner);
        ArgumentNullException.ThrowIfNull(logger);
        _runner = runner;
        _logger = logger;
    }

    /// <summary>
    /// Lists <paramref name="repositoryPath"/>'s submodules with the declared configuration resolved.
    /// One <c>git submodule status</c> plus one <c>git config</c> over <c>.gitmodules</c>.
    /// </summary>
    /// <param name="repositoryPath">Any path inside the repository.</param>
    /// <param name="recursive">
    /// When <see langword="true"/>, also descends into submodules of submodules (reported as nested
    /// paths).
    /// </param>
    public async Task<GitSubmoduleListResult> ListAsync(
        string repositoryPath,
        bool recursive,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);

        var arguments = new List<string>(2) { "submodule", "status" };
        if (recursive)
        {
            arguments.Add("--recursive");
        }

        // Status paths are relative to the working directory and `-f .gitmodules` is resolved
        // against it, so both run from the top of the working tree, where the two agree.
        var top = await _runner.RunAsync(
            new GitCommand { Arguments = ["rev-parse", "--show-toplevel"], WorkingDirectory = repositoryPath, IsBackgroundRead = true },
            cancellationToken).ConfigureAwait(false);
        var root = top.Succeeded ? top.StandardOutputText.TrimEnd('\r', '\n') : repositoryPath;

        var status = await _runner.RunAsync(
            new GitCommand { Arguments = arguments, WorkingDirectory = root, IsBackgroundRead = true },
            cancellationToken).ConfigureAwait(false);

        if (!status.Succeeded)
        {
            LogFailed("status", status.ExitCode, status.StandardError);
            // No partial list is returned on failure. Submodules is always empty here.
            return new GitSubmoduleListResult(
                GitOperationStatus.Failed,
                Texts.Get("Git.SubmoduleOperations.119"),
                []);
        }

        // `.gitmodules` declares name, url and branch per path. A missing or unreadable file is not an
        // error — a repository may have a submodule directory without ever declaring it — it just means
        // those fields stay null.
        var config = await ReadGitmodulesAsync(root, cancellationToken).ConfigureAwait(false);

        var submodules = new List<GitSubmoduleInfo>();
        // Empty entries are dropped, so no submodules means no lines and an empty successful
        // result.
        foreach (var line in status.StandardOutputText.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            // Output may end lines with CRLF. The stray '\r' is removed so the anchored pattern
            // still matches and the path carries no trailing control character.
            var parsed = ParseStatusLine(line.TrimEnd('\r'), config);
            if (parsed is not null)
            {
                submodules.Add(parsed);
            }
        }

        LogListed(submodules.Count);
        return new GitSubmoduleListResult(GitOperationStatus.Succeeded, null, submodules);
    }

    /// <summary>
    /// Updates <paramref name="paths"/>'s submodules to the commits the superproject expects.
    /// </summary>
    /// <param name="init">
    /// <c>--init</c>: register a submodule that <c>.gitmodules</c> declares but the repository has not
    /// initialised yet, before updating it.
    /// </param>
    /// <param name="recursive"><c>--recursive</c>: descends into submodules of submodules.</param>
    /// <param name="paths">Working-tree paths of the submodules rooted at <paramref name="repositoryPath"/>.</param>
    public Task<GitOperationResult> UpdateAsync(
        string repositoryPath,
        bool init,
        bool recursive,
        IReadOnlyList<string> paths,
        CancellationToken cancellationToken)
    {
        var options = new List<string>();
        if (init)
        {
            options.Add("--init");
        }

        if (recursive)
        {
            options.Add("--recursive");
        }

        // "--init" is added before "--recursive" when both are set.
        return RunAsync("update", repositoryPath, options, paths, cancellationToken);
    }

    /// <summary>
    /// Re-syncs <paramref name="paths"/>'s recorded URLs (<c>.git/config</c>) from <c>.gitmodules</c>,
    /// then optionally recurses.
    /// </summary>
    public Task<GitOperationResult> SyncAsync(
        string repositoryPath,
        bool recursive,
        IReadOnlyList<string> paths,
        CancellationToken cancellationToken)
    {
        // Sync takes no options except "--recursive".
        return RunAsync("sync", repositoryPath, recursive ? ["--recursive"] : [], paths, cancellationToken);
    }

    /// <summary><c>git submodule {operation} [options] -- &lt;paths&gt;</c>, with the long timeout and a logged outcome.</summary>
    private async Task<GitOperationResult> RunAsync(
        string operation,
        string repositoryPath,
        List<string> options,
        IReadOnlyList<string> paths,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);
        ArgumentNullException.ThrowIfNull(paths);

        // Validate before building the command: an empty path or one with control characters fails here
        // with a readable message rather than as an error from git.
        if (paths.Any(p => string.IsNullOrWhiteSpace(p) || p.AsSpan().IndexOfAny("\r\n\0") >= 0))
        {
            return new GitOperationResult(
                GitOperationStatus.InvalidPath,
                Texts.Get("Git.SubmoduleOperations.120"),
                null);
        }

        // Options come after the operation name and before "--", giving "submodule update --init
        // --recursive -- <paths>".
        var arguments = new List<string> { "submodule", operation };
        arguments.AddRange(options);
        // The "--" separator makes git read every following argument as a path, even one beginning
        // with '-'.
        arguments.Add("--");
        // Windows-style separators become '/', so "libs\\core" is passed as "libs/core".
        arguments.AddRange(paths.Select(p => p.Replace('\\', '/')));

        // Update and sync use the ten-minute timeout rather than the default, because they may
        // fetch.
        var result = await _runner.RunAsync(
            new GitCommand { Arguments = arguments, WorkingDirectory = repositoryPath, Timeout = _updateTimeout },
            cancellationToken).ConfigureAwait(false);

        if (!result.Succeeded)
        {
            LogFailed(operation, result.ExitCode, result.StandardError);
            // Git's standard error is returned alongside the localised message so callers can show
            // what git reported.
            return new GitOperationResult(
                GitOperationStatus.Failed,
                Texts.Format("Git.SubmoduleOperations.121", operation),
                result.StandardError);
        }

        LogDone(operation, result.Elapsed.TotalMilliseconds);
        return GitOperationResult.Success;
    }

    /// <summary>
    /// <c>path → (name, url, branch)</c> for every submodule declared in <c>.gitmodules</c> with a path.
    /// <para>
    /// One <c>git config -f .gitmodules -z --get-regexp</c> reads all entries at once instead of one
    /// <c>git config</c> call per submodule.
    /// </para>
    /// </summary>
    private async Task<Dictionary<string, (string Name, string? Url, string? Branch)>> ReadGitmodulesAsync(
        string repositoryPath,
        CancellationToken cancellationToken)
    {
        var read = await _runner.RunAsync(
            new GitCommand
            {
                Arguments = ["config", "-f", ".gitmodules", "-z", "--get-regexp", @"^submodule\..*\.(path|url|branch)$"],
                WorkingDirectory = repositoryPath,
                IsBackgroundRead = true
            },
            cancellationToken).ConfigureAwait(false);

        // `-z` writes `<key>\n<value>\0`; the first newline separates key from value regardless of any
        // newline inside the value.
        var byName = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        // If the read fails (for example, no .gitmodules), the map stays empty and every submodule
        // comes back with null name, url and branch.
        if (read.Succeeded)
        {
            foreach (var entry in read.StandardOutputText.Split('\0', StringSplitOptions.RemoveEmptyEntries))
            {
                // Only the first newline splits the entry. Any later newlines stay inside the
                // value.
                var separator = entry.IndexOf('\n', StringComparison.Ordinal);
                // An entry without a newline is treated as a bare key with an empty value.
                var key = separator < 0 ? entry : entry[..separator];
                var value = separator < 0 ? string.Empty : entry[(separator + 1)..];

                var dot = key.LastIndexOf('.');
                // The name must be non-empty: for "submodule.a.path" the last dot sits at 11, past
                // the prefix length of 10, giving name "a". A key with no name part, such as
                // "submodule.path", has its last dot at 9 and is skipped.
                if (!key.StartsWith("submodule.", StringComparison.Ordinal) || dot <= "submodule.".Length)
                {
                    continue;
                }

                // Taking the text up to the last dot keeps dotted names whole, so
                // "submodule.lib.core.url" yields the name "lib.core".
                var name = key["submodule.".Length..dot];
                if (!byName.TryGetValue(name, out var entries))
                {
                    byName[name] = entries = new Dictionary<string, string>(StringComparer.Ordinal);
                }

                // If a key repeats, the later value wins.
                entries[key[(dot + 1)..]] = value;
            }
        }

        var byPath = new Dictionary<string, (string Name, string? Url, string? Branch)>(StringComparer.Ordinal);
        foreach (var (name, entries) in byName)
        {
            // A name declared without a path cannot be matched to a status line, so it is dropped.
            // If two names share a path, whichever is enumerated last overwrites the other.
            if (entries.TryGetValue("path", out var path))
            {
                byPath[path] = (name, entries.GetValueOrDefault("url"), entries.GetValueOrDefault("branch"));
            }
        }

        return byPath;
    }

    /// <summary>One <c>git submodule status</c> line cross-referenced against <c>.gitmodules</c>.</summary>
    private static GitSubmoduleInfo? ParseStatusLine(
        string line,
        Dictionary<string, (string Name, string? Url, string? Branch)> config)
    {
        // The SHA may be 40 to 64 hex characters, which covers both SHA-1 and SHA-256
        // repositories. The path is matched lazily, so a trailing " (...)" is taken as the
        // describe name rather than as part of the path.
        var match = StatusLine().Match(line);
        if (!match.Success)
        {
            // Lines the pattern does not recognise are skipped silently rather than failing the
            // whole listing.
            return null;
        }

        var path = match.Groups["path"].Value;
        // A leading space, meaning the checkout matches the expected commit, falls through to Ok.
        var status = match.Groups["state"].Value switch
        {
            "-" => GitSubmoduleStatus.NotInitialized,
            "+" => GitSubmoduleStatus.ModifiedCommit,
            "U" => GitSubmoduleStatus.Conflict,
            _ => GitSubmoduleStatus.Ok
        };
        // The describe group is optional, so Describe is null when git printed no parenthesised
        // suffix.
        var describe = match.Groups["describe"].Success ? match.Groups["describe"].Value : null;

        // A path absent from .gitmodules is still reported, just with no declared configuration.
        return config.TryGetValue(path, out var entry)
            ? new GitSubmoduleInfo(path, entry.Name, entry.Url, entry.Branch, match.Groups["sha"].Value, status, describe)
            : new GitSubmoduleInfo(path, null, null, null, match.Groups["sha"].Value, status, describe);
    }

    /// <summary>
    /// One <c>git submodule status</c> line: a one-character state, the commit SHA, the path, and an
    /// optional <c>(describe-name)</c> suffix.
    /// </summary>
    [GeneratedRegex(@"^(?<state>[ +\-U])(?<sha>[0-9a-f]{40,64}) (?<path>.+?)(?: \((?<describe>.*)\))?$", RegexOptions.CultureInvariant)]
    private static partial Regex StatusLine();

    #region Log messages

    /// <summary>Listing completed.</summary>
    [LoggerMessage(
        EventId = 1840,
        EventName = "Git.SubmodulesListed",
        Level = LogLevel.Debug,
        Message = "{Count} submodules listed")]
    private partial void LogListed(int count);

    /// <summary>An update or sync completed.</summary>
    [LoggerMessage(
        EventId = 1841,
        EventName = "Git.SubmoduleDone",
        Level = LogLevel.Information,
        Message = "git submodule {Operation} done in {ElapsedMs} ms")]
    private partial void LogDone(string operation, double elapsedMs);

    /// <summary>An operation failed.</summary>
    [LoggerMessage(
        EventId = 1842,
        EventName = "Git.SubmoduleFailed",
        Level = LogLevel.Warning,
        Message = "git submodule {Operation} failed (exit code {ExitCode}): {StandardError}")]
    private partial void LogFailed(string operation, int exitCode, string standardError);

    #endregion
}
