/*
 * Reads and writes the repository's own user.name and user.email by running git config through
 * GitProcessRunner, with the repository path as working directory. ReadAsync runs four separate
 * queries, local then global, and turns a failure or empty output into null. WriteAsync sets or
 * unsets the two local keys in order and stops at the first failed command. A failure on the email
 * therefore leaves an already changed name in place.
 */
using Microsoft.Extensions.Logging;

namespace Graft.Core.Git;

/// <summary>
/// Reads and writes the commit identity of a repository (the Git configuration keys
/// <c>user.name</c> and <c>user.email</c>), together with the inherited global configuration.
/// </summary>
public sealed partial class GitIdentityConfig
{
    private const string NameKey = "user.name";
    private const string EmailKey = "user.email";

    private readonly GitProcessRunner _runner;
    private readonly ILogger<GitIdentityConfig> _logger;

    public GitIdentityConfig(GitProcessRunner runner, ILogger<GitIdentityConfig> logger)
    {
        ArgumentNullException.ThrowIfNull(runner);
        ArgumentNullException.ThrowIfNull(logger);
        _runner = runner;
        _logger = logger;
    }

    /// <summary>
    /// Reads the own and the global commit identity of the repository at
    /// <paramref name="repositoryPath"/>.
    /// </summary>
    public async Task<GitIdentity> ReadAsync(string repositoryPath, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);

        // Each value costs one git process. When a key is missing, git config --get exits
        // non-zero, and GetAsync turns that into null rather than an error.
        var localName = await GetAsync(repositoryPath, "--local", NameKey, cancellationToken).ConfigureAwait(false);
        var localEmail = await GetAsync(repositoryPath, "--local", EmailKey, cancellationToken).ConfigureAwait(false);
        var globalName = await GetAsync(repositoryPath, "--global", NameKey, cancellationToken).ConfigureAwait(false);
        var globalEmail = await GetAsync(repositoryPath, "--global", EmailKey, cancellationToken).ConfigureAwait(false);

        return new GitIdentity(localName, localEmail, globalName, globalEmail);
    }

    /// <summary>
    /// Writes the own commit identity. An empty <paramref name="name"/> or
    /// <paramref name="email"/> removes the own value (falls back to global).
    /// </summary>
    public async Task<GitOperationResult> WriteAsync(
        string repositoryPath,
        string? name,
        string? email,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);

        // The name is always handled before the email, so a failed write on the name never touches
        // the email.
        var pairs = new[]
        {
            (NameKey, name),
            (EmailKey, email),
        };

        foreach (var (key, value) in pairs)
        {
            bool ok;
            // Whitespace-only input counts as empty, so "  " removes the own value instead of
            // storing blanks. Other values are trimmed, so " Ann " is stored as "Ann".
            if (string.IsNullOrWhiteSpace(value))
            {
                ok = await UnsetAsync(repositoryPath, key, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                ok = await SetAsync(repositoryPath, key, value.Trim(), cancellationToken).ConfigureAwait(false);
            }

            if (!ok)
            {
                LogWriteFailed(key);
                // The failed result carries no message or output, and any key written earlier in
                // the loop stays changed.
                return new GitOperationResult(GitOperationStatus.Failed, null, null);
            }
        }

        // This flag comes from the inputs, not from git. For example, name "Ann" with email null
        // gives true even though the email was unset.
        var hasOwn = !string.IsNullOrWhiteSpace(name) || !string.IsNullOrWhiteSpace(email);
        LogWritten(hasOwn);
        return GitOperationResult.Success;
    }

    private async Task<string?> GetAsync(
        string repositoryPath,
        string scope,
        string key,
        CancellationToken cancellationToken)
    {
        var result = await RunAsync(repositoryPath, ["config", scope, "--get", key], cancellationToken)
            .ConfigureAwait(false);
        if (!result.Succeeded)
        {
            return null;
        }

        // Trimming drops the trailing newline that git prints. Whitespace-only output also becomes
        // null, so callers cannot tell an unset key from a blank one.
        var value = result.StandardOutputText.Trim();
        return value.Length > 0 ? value : null;
    }

    private async Task<bool> SetAsync(string repositoryPath, string key, string value, CancellationToken cancellationToken)
    {
        var result = await RunAsync(repositoryPath, ["config", "--local", key, value], cancellationToken)
            .ConfigureAwait(false);
        return result.Succeeded;
    }

    private async Task<bool> UnsetAsync(string repositoryPath, string key, CancellationToken cancellationToken)
    {
        // Exit code 5 = "key does not exist" - fine as well.
        var result = await RunAsync(repositoryPath, ["config", "--local", "--unset", key], cancellationToken)
            .ConfigureAwait(false);
        return result.Succeeded || result.ExitCode == 5;
    }

    /// <summary>
    /// The repository path as working directory is what lets --local resolve which repository's
    /// configuration is read or changed.
    /// </summary>
    private Task<GitResult> RunAsync(string repositoryPath, string[] arguments, CancellationToken cancellationToken) =>
        _runner.RunAsync(
            new GitCommand
            {
                Arguments = arguments,
                WorkingDirectory = repositoryPath,
            },
            cancellationToken);

    [LoggerMessage(EventId = 1975, EventName = "Git.IdentityWritten", Level = LogLevel.Information, Message = "Repository commit identity written (own values: {HasOwn})")]
    private partial void LogWritten(bool hasOwn);

    [LoggerMessage(EventId = 1976, EventName = "Git.IdentityWriteFailed", Level = LogLevel.Warning, Message = "Repository commit identity could not be written ({Key})")]
    private partial void LogWriteFailed(string key);
}
