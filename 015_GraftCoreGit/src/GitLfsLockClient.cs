using System.ComponentModel;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Graft.Core.Git;

/// <summary>
/// The <c>git lfs</c> implementation of <see cref="ILfsLockClient"/>.
/// </summary>
/// <remarks>
/// Locks live on the hosting service and Git LFS performs every call against it, so
/// unlike the rest of the branch machinery this one honours the user's own credential
/// setup: no <c>-c credential.helper=</c> override. Answers are read from
/// <c>--json</c> output, which is the contract for scripted use — the plain output is for
/// people.
/// </remarks>
public sealed partial class GitLfsLockClient : ILfsLockClient
{
    // Probes are local and short; calls that reach the server get the longer timeout as
    // the safety net for a server that has gone quiet mid-call.
    private static readonly TimeSpan _probeTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Used for every call that may reach the server, lock and list alike.
    /// </summary>
    private static readonly TimeSpan _networkTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// A null value here means the variable is removed from the child's environment rather than set
    /// to an empty string, as the comment in RunAsync relies on.
    /// </summary>
    private static readonly Dictionary<string, string?> _nonInteractive = new(StringComparer.Ordinal)
    {
        ["GCM_INTERACTIVE"] = "never",
        ["GIT_ASKPASS"] = null,
        ["SSH_ASKPASS"] = null,
    };

    /// <summary>
    /// Upper bound on the error detail passed back to the caller.
    /// </summary>
    private const int MaxDetailChars = 500;

    private readonly GitProcessRunner _runner;
    private readonly ILogger<GitLfsLockClient> _logger;
    /// <summary>
    /// Null selects the direct git remote query in HasNoRemotesAsync.
    /// </summary>
    private readonly GitRemoteList? _remotes;

    // Memoized: it does not change at runtime, and the answer is consulted on every
    // call. A race only repeats the check, so there is no need for more than a flag.
    private volatile bool _lfsInstalled;

    public GitLfsLockClient(
        GitProcessRunner runner,
        ILogger<GitLfsLockClient> logger,
        GitRemoteList? remotes = null)
    {
        ArgumentNullException.ThrowIfNull(runner);
        ArgumentNullException.ThrowIfNull(logger);

        _runner = runner;
        _logger = logger;
        // Optional, so a hand-built instance keeps working without one; when it is
        // given, the remote check uses it instead of asking git directly.
        _remotes = remotes;
    }

    /// <inheritdoc />
    public async Task<LockListResult> ListAsync(string repositoryPath, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);

        var unavailable = await ProbeAsync(repositoryPath, cancellationToken).ConfigureAwait(false);
        if (unavailable is not null)
            return LockListResult.Failure(unavailable.Value);

        // --verify asks the server to separate our locks from everyone else's, which
        // is exactly the Mine/Theirs split the pane wants to draw. An install without
        // the flag gives no usable answer and falls through to the plain list below
        // rather than reporting an error.
        var verified = await TryListAsync(
            repositoryPath,
            new[] { "lfs", "locks", "--verify" },
            LockJsonParser.ParseVerified,
            cancellationToken).ConfigureAwait(false);

        if (verified.Locks is { } ownedOrNot)
        {
            LogListed(ownedOrNot.Count, verified: true);
            return new LockListResult(LockStatus.Ok, ownedOrNot, OwnershipKnown: true);
        }

        // A timeout on the verified list ends the call at once instead of trying the plain list,
        // which would likely hit the same unresponsive server and double the wait.
        if (verified.TimedOut)
            return LockListResult.Failure(LockStatus.TimedOut);

        // Reached for any non-timeout failure of --verify, including a server refusal, not only a
        // missing flag.
        LogVerifyUnavailable(verified.ExitCode);

        var plain = await TryListAsync(
            repositoryPath,
            new[] { "lfs", "locks" },
            LockJsonParser.ParseList,
            cancellationToken).ConfigureAwait(false);

        if (plain.Locks is { } everyone)
        {
            LogListed(everyone.Count, verified: false);
            return new LockListResult(LockStatus.Ok, everyone, OwnershipKnown: false);
        }

        if (plain.TimedOut)
            return LockListResult.Failure(LockStatus.TimedOut);

        // Only the plain call's outcome is logged and returned here; the --verify failure has
        // already been logged at debug level.
        LogFailed("locks", plain.ExitCode);
        return LockListResult.Failure(LockStatus.ServerError, detail: plain.Detail);
    }

    /// <inheritdoc />
    public Task<LockActionResult> LockAsync(
        string repositoryPath,
        string relativePath,
        CancellationToken cancellationToken) =>
        ChangeAsync(repositoryPath, "lock", relativePath, cancellationToken);

    /// <inheritdoc />
    public Task<LockActionResult> UnlockAsync(
        string repositoryPath,
        string relativePath,
        bool force,
        CancellationToken cancellationToken) =>
        ChangeAsync(repositoryPath, "unlock", relativePath, cancellationToken, force);

    /// <summary>
    /// Shared by lock and unlock; force is only ever true on the unlock path.
    /// </summary>
    private async Task<LockActionResult> ChangeAsync(
        string repositoryPath,
        string verb,
        string relativePath,
        CancellationToken cancellationToken,
        bool force = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);

        // Git paths are forward-slash even on Windows, and a leading dash would be
        // read as an option rather than a path.
        var path = relativePath.Replace('\\', '/');
        // Checked after the slash replacement so the path that is tested is the one passed to git.
        if (path.StartsWith('-'))
            throw new ArgumentException("Path must not start with '-'.", nameof(relativePath));

        var unavailable = await ProbeAsync(repositoryPath, cancellationToken).ConfigureAwait(false);
        if (unavailable is not null)
            return new LockActionResult(unavailable.Value);

        // --force goes to the command as is when the caller asked for it.
        var arguments = force
            ? new[] { "lfs", verb, "--force", "--json", path }
            : new[] { "lfs", verb, "--json", path };

        // A lock action is an explicit user action, so it may prompt — a very common
        // setup needs the credential to lock anything.
        var result = await RunAsync(repositoryPath, arguments, cancellationToken, interactive: true).ConfigureAwait(false);

        if (result.TimedOut)
            return new LockActionResult(LockStatus.TimedOut);

        if (!result.Succeeded)
        {
            LogFailed(verb, result.ExitCode);
            // Only the last characters of stderr are kept; the final lines usually carry the
            // server's reason.
            return new LockActionResult(LockStatus.ServerError, Detail: Tail(result.StandardError));
        }

        LogChanged(verb, path);

        // A successful lock answers with the lock that now exists; there is no such
        // document for an unlock.
        var lock_ = verb == "lock" ? LockJsonParser.TryParseLock(result.StandardOutputText) : null;

        return new LockActionResult(LockStatus.Ok, Lock: lock_);
    }

    /// <summary>
    /// Runs one list call and classifies the outcome for the caller's fallback logic.
    /// </summary>
    private async Task<ListAttempt> TryListAsync(
        string repositoryPath,
        string[] arguments,
        Func<string, IReadOnlyList<LockInfo>?> parse,
        CancellationToken cancellationToken)
    {
        // The caller's arguments never include --json; it is appended here so the retry below can
        // rerun the same command without it.
        var result = await RunAsync(repositoryPath, [.. arguments, "--json"], cancellationToken, interactive: false).ConfigureAwait(false);

        if (result.TimedOut)
            return new ListAttempt(Locks: null, TimedOut: true, ExitCode: result.ExitCode, Detail: null);

        var parsed = result.Succeeded ? TryParse(parse, result.StandardOutputText) : null;

        // Parsed is null both for a non-zero exit and for output the parser rejects, so the caller
        // sees one "no usable answer" shape and can fall back either way.
        if (parsed is null)
            return new ListAttempt(Locks: null, TimedOut: false, ExitCode: result.ExitCode, Detail: Tail(result.StandardError));

        // An empty list is only trusted once the same call without --json also
        // succeeds; otherwise that call's failure is what gets reported.
        if (parsed.Count == 0)
        {
            // A successful plain retry keeps the empty JSON list; a failed or timed-out retry
            // discards it, so an empty answer is never returned on the strength of the JSON call
            // alone.
            var retry = await RunAsync(repositoryPath, arguments, cancellationToken, interactive: false).ConfigureAwait(false);

            return retry.Succeeded
                ? new ListAttempt(parsed, false, ExitCode: 0, Detail: null)
                : new ListAttempt(Locks: null, retry.TimedOut, retry.ExitCode, Tail(retry.StandardError));
        }

        return new ListAttempt(parsed, TimedOut: false, ExitCode: 0, Detail: null);
    }

    /// <summary>
    /// Why locks cannot be used here, or <see langword="null"/> when they can. Probes
    /// lazily and in order of cheapness, so an install without LFS answers without ever
    /// asking for a remote.
    /// </summary>
    private async Task<LockStatus?> ProbeAsync(string repositoryPath, CancellationToken cancellationToken)
    {
        try
        {
            if (!_lfsInstalled)
            {
                var version = await _runner.RunAsync(
                    Command(repositoryPath, ["lfs", "version"], _probeTimeout),
                    cancellationToken).ConfigureAwait(false);

                if (!version.Succeeded)
                {
                    LogNotInstalled();
                    return LockStatus.LfsNotInstalled;
                }

                // A failed probe is not cached, so an install added while the tool is running is
                // picked up on the next call.
                _lfsInstalled = true; // only a positive answer is remembered
            }

            // A remote is required for a list to mean anything. The shared list is the
            // normal source; asking git directly is the fallback for a caller that built
            // this client without one.
            var noRemotes = _remotes is not null
                ? (await _remotes.GetAsync(cancellationToken).ConfigureAwait(false)).Count == 0
                : await HasNoRemotesAsync(repositoryPath, cancellationToken).ConfigureAwait(false);

            if (noRemotes)
            {
                // Without a remote, locks still work when an LFS endpoint is configured
                // explicitly, so lfs.url is queried from every config level.
                var url = await _runner.RunAsync(
                    Command(repositoryPath, ["config", "--get", "lfs.url"], _probeTimeout),
                    cancellationToken).ConfigureAwait(false);

                // A non-zero exit here covers both an unset key and a failed read; either way
                // there is nothing to send the lock calls to.
                if (!url.Succeeded)
                {
                    LogNoRemote();
                    return LockStatus.NoRemote;
                }
            }

            return null;
        }
        catch (Win32Exception)
        {
            LogNotInstalled();
            return LockStatus.LfsNotInstalled;
        }
    }

    private async Task<bool> HasNoRemotesAsync(string repositoryPath, CancellationToken cancellationToken)
    {
        var result = await _runner.RunAsync(
            Command(repositoryPath, ["remote"], _probeTimeout),
            cancellationToken).ConfigureAwait(false);

        // An empty listing counts as no remotes only when the command succeeded; a failed command
        // reports false, so the probe treats the remote as present and lets the real call report
        // the error.
        return result.Succeeded && result.StandardOutput.Span.IsEmpty;
    }

    private Task<GitResult> RunAsync(
        string repositoryPath,
        string[] arguments,
        CancellationToken cancellationToken,
        bool interactive = true) =>
        _runner.RunAsync(
            Command(repositoryPath, arguments, _networkTimeout) with
            {
                // A non-interactive call sets GCM_INTERACTIVE to never and clears
                // GIT_ASKPASS and SSH_ASKPASS, so a list hung on a prompt that nobody
                // can see fails fast instead — the timeout stays the backstop after
                // that. A deliberate lock/unlock runs without them: prompting there is
                // the point.
                Environment = interactive ? null : _nonInteractive,
            },
            cancellationToken);

    private static GitCommand Command(string repositoryPath, string[] arguments, TimeSpan timeout) =>
        new()
        {
            Arguments = arguments,
            WorkingDirectory = repositoryPath,
            Timeout = timeout,
        };

    private static IReadOnlyList<LockInfo>? TryParse(Func<string, IReadOnlyList<LockInfo>?> parse, string json)
    {
        try
        {
            return parse(json);
        }
        catch (JsonException)
        {
            // An answer that is not the expected document is reported the same as any
            // other unusable answer.
            return null;
        }
    }

    /// <summary>
    /// Trims first so surrounding blank lines do not count toward the limit.
    /// </summary>
    private static string? Tail(string text)
    {
        var trimmed = text.Trim();
        // Keeps the end of the text, so an 800-character message is cut to its last 500
        // characters.
        return trimmed.Length <= MaxDetailChars ? trimmed : trimmed[^MaxDetailChars..];
    }

    /// <summary>
    /// Locks is non-null exactly when the attempt produced a usable list; ExitCode and Detail carry
    /// the failure otherwise.
    /// </summary>
    private sealed record ListAttempt(
        IReadOnlyList<LockInfo>? Locks,
        bool TimedOut,
        int ExitCode,
        string? Detail);

    // ------------------------------------------------------------------
    // Diagnostics — the command-line shape of lock activity, for a user to reproduce by
    // hand and for an engineer to see in a log.
    // ------------------------------------------------------------------

    [LoggerMessage(
        EventId = 1800,
        EventName = "Git.LocksListed",
        Level = LogLevel.Debug,
        Message = "Listed {Count} LFS locks (owners verified: {Verified})")]
    private partial void LogListed(int count, bool verified);

    /// <summary>
    /// Debug level, because falling back to the plain list is an expected path rather than a fault.
    /// </summary>
    [LoggerMessage(
        EventId = 1801,
        EventName = "Git.LocksVerifyUnavailable",
        Level = LogLevel.Debug,
        Message = "git lfs locks --verify gave no usable answer (exit code {ExitCode}); using the plain list")]
    private partial void LogVerifyUnavailable(int exitCode);

    [LoggerMessage(
        EventId = 1802,
        EventName = "Git.LockCommandFailed",
        Level = LogLevel.Warning,
        Message = "git lfs {Verb} failed with exit code {ExitCode}")]
    private partial void LogFailed(string verb, int exitCode);

    [LoggerMessage(
        EventId = 1803,
        EventName = "Git.LockChanged",
        Level = LogLevel.Information,
        Message = "git lfs {Verb} succeeded for {Path}")]
    private partial void LogChanged(string verb, string path);

    [LoggerMessage(
        EventId = 1804,
        EventName = "Git.LfsNotInstalled",
        Level = LogLevel.Information,
        Message = "Git LFS is not installed; locks are unavailable")]
    private partial void LogNotInstalled();

    [LoggerMessage(
        EventId = 1805,
        EventName = "Git.LockNoRemote",
        Level = LogLevel.Information,
        Message = "The repository has no remote; locks are unavailable")]
    private partial void LogNoRemote();
}
