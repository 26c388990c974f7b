using Graft.Core.Text;
using Microsoft.Extensions.Logging;

namespace Graft.Hosting.Secrets;

/// <summary>
/// Secure credential storage through the Freedesktop Secret Service -- GNOME Keyring on GNOME,
/// KWallet on KDE, KeePassXC, and others -- reached through the standard <c>secret-tool</c>
/// client.
/// </summary>
/// <remarks>
/// <para>
/// Every secret is written directly into the service, which encrypts the keyring at rest.
/// </para>
/// <para>
/// Without a running desktop secret service -- an unattended server, a headless container, or a
/// system missing the tool -- the store reports
/// <see cref="SecretStatus.Unavailable"/> rather than falling back to weak protection, and the
/// resolver walks the chain to the next store.
/// </para>
/// </remarks>
public sealed partial class LinuxSecretServiceStore : ISecretStore
{
    private const string Tool = "secret-tool";

    private readonly ILogger<LinuxSecretServiceStore> _logger;

    public LinuxSecretServiceStore(ILogger<LinuxSecretServiceStore> logger)
    {
        ArgumentNullException.ThrowIfNull(logger);
        _logger = logger;
    }

    /// <inheritdoc />
    public string Name => "Linux Secret Service";

    /// <inheritdoc />
    public async Task<SecretResult> SetAsync(string key, string secret, CancellationToken cancellationToken)
    {
        // The key becomes an attribute value; a blank one would make the lookup and clear match on
        // an empty account.
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        ArgumentNullException.ThrowIfNull(secret);

        // secret-tool stores whatever it reads, trailing newline included, so the secret is
        // written raw on standard input with nothing appended.
        var outcome = await SecretProcess.RunAsync(Tool,
            ["store", "--label=Graft", .. Attributes(key)], secret,
            cancellationToken).ConfigureAwait(false);

        // A null outcome means secret-tool could not be started at all, which is reported as
        // Unavailable so the resolver can move on to the next store instead of treating it as a
        // fault.
        if (outcome is null) return Unavailable();
        if (outcome.ExitCode != 0)
        {
            LogToolFailed("write", outcome.ExitCode);
            return SecretResult.Failed(
                Texts.Format("Hosting.LinuxSecretServiceStore.31", outcome.ExitCode));
        }

        return SecretResult.Ok();
    }

    /// <inheritdoc />
    public async Task<SecretResult> GetAsync(string key, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);

        var outcome = await SecretProcess.RunAsync(
            Tool, ["lookup", .. Attributes(key)], null, cancellationToken).ConfigureAwait(false);

        if (outcome is null) return Unavailable();

        // secret-tool reports a miss as exit 1 with no output; an exit 0 with no output is
        // treated as a miss as well, so the output is what decides.
        if (outcome.ExitCode != 0 || outcome.Output.Length == 0)
        {
            // Exit 0 or 1 is the miss itself. Any other code is the service's own error and is
            // reported as a fault.
            if (outcome.ExitCode is 0 or 1) return SecretResult.NotFound();

            LogToolFailed("read", outcome.ExitCode);
            return SecretResult.Failed(
                Texts.Format("Hosting.LinuxSecretServiceStore.32", outcome.ExitCode));
        }

        // The output is returned exactly as read, with no trimming, matching the raw write in
        // SetAsync.
        return SecretResult.Ok(outcome.Output);
    }

    /// <inheritdoc />
    public async Task<SecretResult> DeleteAsync(string key, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);

        // clear deletes all matching items and succeeds even when none match, so a lookup comes
        // first to tell a miss apart and report it as NotFound.
        var existing = await GetAsync(key, cancellationToken).ConfigureAwait(false);
        if (!existing.IsOk)
        {
            // Unavailable and Failed results from the lookup are passed through with their status
            // and message kept, but the value cleared; a miss is rebuilt as a fresh NotFound.
            return existing.Status != SecretStatus.NotFound
                ? existing with { Value = null }
                : SecretResult.NotFound();
        }

        // Reached only after the lookup found the item, so a successful clear here means something
        // was actually removed.
        var outcome = await SecretProcess.RunAsync(
            Tool, ["clear", .. Attributes(key)], null, cancellationToken).ConfigureAwait(false);

        if (outcome is null) return Unavailable();

        if (outcome.ExitCode != 0)
        {
            LogToolFailed("delete", outcome.ExitCode);
            return SecretResult.Failed(
                Texts.Format("Hosting.LinuxSecretServiceStore.33", outcome.ExitCode));
        }

        return SecretResult.Ok();
    }

    /// <summary>
    /// Every item carries the same service attribute and the key as its account, so lookup, store
    /// and clear all match exactly one logical secret per key.
    /// </summary>
    private static string[] Attributes(string key) => ["service", "graft", "account", key];

    private static SecretResult Unavailable() => SecretResult.Unavailable(
        Texts.Get("Hosting.LinuxSecretServiceStore.34"));

    [LoggerMessage(EventId = 10002, EventName = "Hosting.SecretServiceFailed",
        Level = LogLevel.Warning, Message = "secret-tool {Operation} failed with exit code {ExitCode}")]
    private partial void LogToolFailed(string operation, int exitCode);
}
