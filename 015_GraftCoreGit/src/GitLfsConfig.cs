using Microsoft.Extensions.Logging;

namespace Graft.Core.Git;

/// <summary>
/// Reads and writes the repository-local <c>lfs.fetchinclude</c> and <c>lfs.fetchexclude</c> settings
/// that decide which objects a partial clone - and the transfers that follow it - actually download.
/// </summary>
/// <remarks>
/// <para>
/// Both keys are comma-separated patterns and travel with the repository, not the machine.
/// </para>
/// <para>Every command here is bound to the repository and writes <c>--local</c> config only.</para>
/// </remarks>
public sealed partial class GitLfsConfig
{
    private const string IncludeKey = "lfs.fetchinclude";
    private const string ExcludeKey = "lfs.fetchexclude";

    private readonly GitProcessRunner _runner;
    private readonly ILogger<GitLfsConfig> _logger;

    public GitLfsConfig(GitProcessRunner runner, ILogger<GitLfsConfig> logger)
    {
        ArgumentNullException.ThrowIfNull(runner);
        ArgumentNullException.ThrowIfNull(logger);
        _runner = runner;
        _logger = logger;
    }

    public async Task<GitLfsFetchFilter> ReadAsync(string repositoryPath, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);

        // Both keys are read one after the other; a missing key simply yields an empty list rather
        // than an error.
        var include = await GetAsync(repositoryPath, IncludeKey, cancellationToken).ConfigureAwait(false);
        var exclude = await GetAsync(repositoryPath, ExcludeKey, cancellationToken).ConfigureAwait(false);

        return GitLfsFetchFilter.FromText(include, exclude);
    }

    public async Task<GitOperationResult> WriteAsync(
        string repositoryPath, GitLfsFetchFilter filter, CancellationToken cancellationToken
    )
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);
        ArgumentNullException.ThrowIfNull(filter);

        // Include is written before exclude, and the loop stops at the first failed key; if
        // exclude fails, include has already changed and is not rolled back.
        foreach (var (key, patterns) in new[] { (IncludeKey, filter.Include), (ExcludeKey, filter.Exclude) })
        {
            bool written;
            // An empty list removes the key instead of storing an empty string, so reading it back
            // gives null and parses to an empty list again.
            if (patterns.Count == 0) written = await UnsetAsync(repositoryPath, key, cancellationToken).ConfigureAwait(false);
            else written = await SetAsync(repositoryPath, key, string.Join(',', patterns), cancellationToken).ConfigureAwait(false);

            if (!written)
            {
                LogWriteFailed(key);
                // The failing key goes to the log, but the result itself carries no detail beyond
                // the failed status.
                return new GitOperationResult(GitOperationStatus.Failed, null, null);
            }
        }

        // The log records only whether any pattern was saved, never the patterns themselves.
        var hasPatterns = filter.Include.Count > 0 || filter.Exclude.Count > 0;
        LogWritten(hasPatterns);
        return GitOperationResult.Success;
    }

    // `git config --get` exits non-zero (1) when the key is unset, which is a perfectly ordinary answer.
    private async Task<string?> GetAsync(string repositoryPath, string key, CancellationToken cancellationToken)
    {
        var result = await RunAsync(repositoryPath, ["config", "--local", "--get", key], cancellationToken)
            .ConfigureAwait(false);
        // Any failure, including an unset key, and any output that is only whitespace all come
        // back as null, so callers never see an empty string.
        return result.Succeeded ? result.StandardOutputText.Trim() is { Length: > 0 } value ? value : null : null;
    }

    private async Task<bool> SetAsync(string repositoryPath, string key, string value, CancellationToken cancellationToken)
    {
        var result = await RunAsync(repositoryPath, ["config", "--local", key, value], cancellationToken)
            .ConfigureAwait(false);
        return result.Succeeded;
    }

    // Exit 5 means the key was already absent; unsetting a pattern that isn't there is not a failure.
    private async Task<bool> UnsetAsync(string repositoryPath, string key, CancellationToken cancellationToken)
    {
        var result = await RunAsync(repositoryPath, ["config", "--local", "--unset", key], cancellationToken)
            .ConfigureAwait(false);
        // Exit 5 from an unset is accepted alongside success, so clearing a list that was never
        // set still counts as written and WriteAsync carries on to the other key.
        return result.Succeeded || result.ExitCode == 5;
    }

    private Task<GitResult> RunAsync(string repositoryPath, string[] arguments, CancellationToken cancellationToken) =>
        _runner.RunAsync(new GitCommand { Arguments = arguments, WorkingDirectory = repositoryPath }, cancellationToken);

    [LoggerMessage(EventId = 1977, EventName = "Git.LfsFilterWritten", Level = LogLevel.Information, Message = "Repository LFS fetch filter written (patterns: {HasPatterns})")]
    private partial void LogWritten(bool hasPatterns);

    [LoggerMessage(EventId = 1978, EventName = "Git.LfsFilterWriteFailed", Level = LogLevel.Warning, Message = "Repository LFS fetch filter could not be written ({Key})")]
    private partial void LogWriteFailed(string key);
}
