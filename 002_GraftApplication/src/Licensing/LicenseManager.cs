using System.Security.Cryptography;
using Graft.Licensing;
using Microsoft.Extensions.Logging;

namespace Graft.Application.Licensing;

/// <summary>
/// Owns the buyer's licence for the surfaces, and decides what is shown to them about it. The
/// licensing library validates a token and says what a reading of one is; this holds the token,
/// asks the server for a new one, and remembers what it last worked out so every surface reads
/// the same answer instead of one of them re-reading the server or the clock.
/// </summary>
/// <remarks>
/// The trial is keyed to the device, so until a surface has worked out where it keeps state
/// there is no device to name, and the licence reads as locked.
/// </remarks>
public sealed partial class LicenseManager : IDisposable
{
    public const string TokenFile = "license.token";

    /// <summary>How old a token may be before the next start asks the server for another one.</summary>
    public static readonly TimeSpan RefreshAfter = TimeSpan.FromHours(12);

    private readonly LicenseServerClient? _server;
    private readonly ECDsa? _publicKey;
    private readonly string _tokenPath;
    private readonly string? _deviceId;
    private readonly string _deviceName;
    private readonly DateTimeOffset _buildDate;
    private readonly TimeProvider _time;
    private readonly ILogger<LicenseManager> _logger;
    private readonly SemaphoreSlim _gate = new(1, 1);

    private string? _token;
    private LicenseClaims? _claims;

    public LicenseManager(
        LicenseServerClient? server,
        string? publicKeyPem,
        string dataDirectory,
        string? deviceId,
        string deviceName,
        DateTimeOffset buildDate,
        TimeProvider time,
        ILogger<LicenseManager> logger)
    {
        ArgumentNullException.ThrowIfNull(time);
        ArgumentNullException.ThrowIfNull(logger);

        _server = server;
        if (server is not null && !string.IsNullOrWhiteSpace(publicKeyPem))
        {
            // The key is only loaded when there is a server to get tokens from; without either,
            // IsEnforced stays false.
            _publicKey = ECDsa.Create();
            _publicKey.ImportFromPem(publicKeyPem);
        }

        _tokenPath = Path.Combine(dataDirectory, TokenFile);
        _deviceId = deviceId;
        // An empty device name is sent as "?" so the activate request always carries a value.
        _deviceName = string.IsNullOrWhiteSpace(deviceName) ? "?" : deviceName;
        _buildDate = buildDate;
        _time = time;
        _logger = logger;

        Load();
    }

    /// <summary>The licence held has changed: a new token was kept, or the one held was given up.</summary>
    public event EventHandler? Changed;

    /// <summary>
    /// May the app be locked to its licence at all. False when there is no server or no key to
    /// check tokens with.
    /// </summary>
    public bool IsEnforced => _publicKey is not null && _server is not null;

    /// <summary>
    /// Without a server or key nothing is checked and the app runs as Full; with them but no
    /// device, the licence reads as locked rather than evaluated.
    /// </summary>
    public LicenseStatus Status => !IsEnforced
        ? new LicenseStatus(LicenseMode.Full, LockReason.None, null)
        : _deviceId is null
            ? new LicenseStatus(LicenseMode.Locked, LockReason.NoLicense, null)
            : LicenseStatus.Evaluate(_claims, _time.GetUtcNow(), _buildDate);

    /// <summary>The token as last validated; null until there is one.</summary>
    public string? Token => _token;

    /// <summary>
    /// Exchange a key for the licence to this device, and hold it. Null on success, or what to
    /// say when it does not work.
    /// </summary>
    public Task<string?> ActivateAsync(string key, CancellationToken cancellationToken) =>
        CallAsync(server => server.ActivateAsync(key, _deviceId!, _deviceName, cancellationToken), cancellationToken);

    /// <summary>Start the trial on this device. Null on success, or what to say.</summary>
    public Task<string?> StartTrialAsync(CancellationToken cancellationToken) =>
        CallAsync(server => server.StartTrialAsync(_deviceId!, cancellationToken), cancellationToken);

    /// <summary>
    /// Ask the server for a fresh token if the one held is getting old. No answer keeps the
    /// one held, so being offline is never what costs somebody their work.
    /// </summary>
    public async Task RefreshAsync(bool force, CancellationToken cancellationToken)
    {
        // Returns without calling when nothing is held; unless forced, a token issued under 12
        // hours ago is also left alone, e.g. one issued 11 hours back waits another hour.
        if (!IsEnforced || _token is null || _claims is null
            || (!force && _time.GetUtcNow() - _claims.IssuedAt < RefreshAfter))
        {
            return;
        }

        await CallAsync(server => server.RefreshAsync(_token, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Free the seat and give up the licence. Done only when asked: after this, and until there
    /// is a licence again, every surface stops working.
    /// </summary>
    public async Task<bool> DeactivateAsync(CancellationToken cancellationToken)
    {
        if (!IsEnforced || _token is null)
        {
            return false;
        }
        // A failed or unanswered deactivation keeps the token, so the seat is never given up
        // locally while the server still counts it.
        if (!await _server!.DeactivateAsync(_token, cancellationToken))
        {
            return false;
        }

        Forget();
        return true;
    }

    public void Dispose()
    {
        _publicKey?.Dispose();
        _gate.Dispose();
    }

    /// <summary>Null on success; <c>Offline</c> when there was no answer; the server's problem otherwise.</summary>
    private async Task<string?> CallAsync(
        Func<LicenseServerClient, Task<LicenseCall>> call, CancellationToken cancellationToken)
    {
        // A missing device leaves the trial and the key with nothing to bind to, so no call goes
        // out; the null-forgiving uses of _deviceId in the public methods rely on this check.
        if (!IsEnforced || _deviceId is null)
        {
            return "NotConfigured";
        }

        // Only one caller goes over the wire at a time; the rest would be asking for what is
        // about to arrive.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var answer = await call(_server!);
            if (answer.Offline)
            {
                LogOffline(_logger);
                return "Offline";
            }
            if (answer.Token is null)
            {
                LogRefused(_logger, answer.Problem ?? string.Empty);
                // Only these problems mean the held token can never work again, so only they drop
                // it; any other refusal keeps the licence the user already has.
                if (answer.Problem is "Revoked" or "DeviceRemoved" or "TrialUsed" or "BadToken")
                {
                    Forget();
                }
                // A refusal with no problem text is reported as Offline, so the caller never sees
                // a null that would read as success.
                return answer.Problem ?? "Offline";
            }

            // A token the server issued is still checked against the key and this device before it
            // is kept; one that fails is reported as BadToken and the token held stays.
            var read = LicenseToken.Read(answer.Token, _publicKey, _deviceId);
            if (read.Claims is null)
            {
                LogBadToken(_logger, read.Problem?.ToString() ?? string.Empty);
                return "BadToken";
            }

            Save(answer.Token, read.Claims);
            return null;
        }
        finally
        {
            _gate.Release();
        }
    }

    private void Load()
    {
        // The file is only read when tokens can be checked for a device; otherwise the licence
        // starts as absent.
        if (!IsEnforced || _deviceId is null || !File.Exists(_tokenPath))
        {
            return;
        }

        try
        {
            var token = File.ReadAllText(_tokenPath).Trim();
            var read = LicenseToken.Read(token, _publicKey, _deviceId);
            if (read.Claims is null)
            {
                // A stale token must not be kept; the licence simply reads as absent until there
                // is a good one.
                LogBadToken(_logger, read.Problem?.ToString() ?? string.Empty);
                return;
            }

            _token = token;
            _claims = read.Claims;
        }
        catch (IOException exception)
        {
            LogUnreadable(_logger, exception.Message);
        }
    }

    private void Save(string token, LicenseClaims claims)
    {
        // Memory is updated before the write, so a failed write still leaves this run licensed.
        _token = token;
        _claims = claims;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_tokenPath)!);
            File.WriteAllText(_tokenPath, token);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Held in memory for this run; the next run simply has to ask again.
            LogUnreadable(_logger, exception.Message);
        }
        LogIssued(_logger, claims.Kind, claims.LicenseUntil);
        // Raised after both the fields and the file are settled, so handlers reading Status or
        // Token see the new licence.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void Forget()
    {
        _token = null;
        _claims = null;
        try
        {
            File.Delete(_tokenPath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            LogUnreadable(_logger, exception.Message);
        }
        // Raised even when the file could not be deleted, since the licence in memory is already
        // gone.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    // ------------------------------------------------------------------
    // Logging — the token and the key never appear in a log line
    // ------------------------------------------------------------------

    [LoggerMessage(EventId = 6980, EventName = "App.LicenseIssued", Level = LogLevel.Information, Message = "Licence token received: {Kind}, until {Until}")]
    private static partial void LogIssued(ILogger logger, LicenseKind kind, DateTimeOffset? until);

    [LoggerMessage(EventId = 6981, EventName = "App.LicenseRefused", Level = LogLevel.Information, Message = "Licence server refused: {Problem}")]
    private static partial void LogRefused(ILogger logger, string problem);

    [LoggerMessage(EventId = 6982, EventName = "App.LicenseOffline", Level = LogLevel.Debug, Message = "Licence server did not answer")]
    private static partial void LogOffline(ILogger logger);

    [LoggerMessage(EventId = 6983, EventName = "App.LicenseBadToken", Level = LogLevel.Warning, Message = "Licence token not accepted: {Problem}")]
    private static partial void LogBadToken(ILogger logger, string problem);

    [LoggerMessage(EventId = 6984, EventName = "App.LicenseFile", Level = LogLevel.Warning, Message = "Licence token file: {Reason}")]
    private static partial void LogUnreadable(ILogger logger, string reason);
}
