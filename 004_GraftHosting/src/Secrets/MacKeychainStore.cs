using System.Linq;
using Graft.Core.Text;
using Microsoft.Extensions.Logging;

namespace Graft.Hosting.Secrets;

/// <summary>
/// Secure credential storage through the macOS Keychain, via the system
/// <c>security</c> tool -- the supported programmatic interface to the keychain, with no native
/// interop of Graft's own to maintain.
/// </summary>
/// <remarks>
/// <para>
/// The secret is never placed on the command line, where any local process reading the process
/// list would see it. It travels as hex on <c>security</c>'s interactive standard input
/// instead, and the generic-password item's encrypted data attribute carries it at rest.
/// </para>
/// <para>
/// A secret holding a character outside printable ASCII -- a newline among them -- is stored
/// with a <see cref="EncodedPrefix"/> marker and decoded on read. A plain secret whose text
/// happens to start with the marker is encoded too, so it round-trips unchanged rather than
/// being mistaken for an encoded one.
/// </para>
/// </remarks>
public sealed partial class MacKeychainStore : ISecretStore
{
    private const string Tool = "security";

    // The key is the item's service; the account is a fixed label because the generic-password
    // table is keyed on service and account together.
    private const string Account = "graft";

    // Marks a stored value whose secret is base64 rather than raw -- see Encode.
    internal const string EncodedPrefix = "graft-base64:";

    // security's exit status when no matching item exists.
    private const int ItemNotFoundExitCode = 44;

    private readonly ILogger<MacKeychainStore> _logger;

    public MacKeychainStore(ILogger<MacKeychainStore> logger)
    {
        ArgumentNullException.ThrowIfNull(logger);
        _logger = logger;
    }

    /// <inheritdoc />
    public string Name => "macOS Keychain";

    /// <inheritdoc />
    public async Task<SecretResult> SetAsync(string key, string secret, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        ArgumentNullException.ThrowIfNull(secret);

        // security expands its interactive command line the way a shell would, and the service
        // name reaches that line unquoted, so a key carrying a backtick, a dollar, a space, or a
        // quote could run commands or break the line apart. Such keys are refused.
        if (!IsSafeKey(key))
        {
            // A refused key returns Failed, not Unavailable, so the resolver does not fall back to
            // another store for a key this store can never hold.
            return SecretResult.Failed(Texts.Get("Hosting.MacKeychainStore.35"));
        }

        // The secret travels hex-encoded via -X, since hex survives the interactive parser's
        // expansion and escape handling unchanged.
        //
        // -U updates the item when one already exists, making set idempotent; without it,
        // writing the same item a second time fails with "The specified item already exists".
        var line = $"add-generic-password -U -a {Account} -s {key} -X {Convert.ToHexString(System.Text.Encoding.UTF8.GetBytes(Encode(secret)))}\n";

        var outcome = await SecretProcess.RunAsync(
            Tool, ["-i"], line, cancellationToken).ConfigureAwait(false);

        if (outcome is null) return Unavailable();
        if (outcome.ExitCode != 0)
        {
            LogToolFailed(Tool, "write", outcome.ExitCode);
            return SecretResult.Failed(
                Texts.Format("Hosting.MacKeychainStore.36", outcome.ExitCode));
        }

        return SecretResult.Ok();
    }

    /// <inheritdoc />
    public async Task<SecretResult> GetAsync(string key, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);

        // Here the key travels as a single argument, never through the interactive line, so the
        // expansion hazard above does not apply.
        var outcome = await SecretProcess.RunAsync(
            Tool, ["find-generic-password", "-a", Account, "-s", key, "-w"], null, cancellationToken)
            .ConfigureAwait(false);

        if (outcome is null) return Unavailable();
        // Exit 44 must be checked before the general nonzero test, or a missing item would be
        // logged and reported as Failed.
        if (outcome.ExitCode == ItemNotFoundExitCode) return SecretResult.NotFound();
        if (outcome.ExitCode != 0)
        {
            LogToolFailed(Tool, "read", outcome.ExitCode);
            return SecretResult.Failed(
                Texts.Format("Hosting.MacKeychainStore.37", outcome.ExitCode));
        }

        // -w prints the secret followed by a single newline; that separator is not part of the
        // stored value.
        return SecretResult.Ok(Decode(outcome.Output.TrimEnd('\r', '\n')));
    }

    /// <inheritdoc />
    public async Task<SecretResult> DeleteAsync(string key, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);

        var outcome = await SecretProcess.RunAsync(
            Tool, ["delete-generic-password", "-a", Account, "-s", key], null, cancellationToken)
            .ConfigureAwait(false);

        if (outcome is null) return Unavailable();
        // Unlike the Linux store, delete reports a miss directly from the tool's exit code, so no
        // lookup is needed first.
        if (outcome.ExitCode == ItemNotFoundExitCode) return SecretResult.NotFound();
        if (outcome.ExitCode != 0)
        {
            LogToolFailed(Tool, "delete", outcome.ExitCode);
            return SecretResult.Failed(
                Texts.Format("Hosting.MacKeychainStore.38", outcome.ExitCode));
        }

        return SecretResult.Ok();
    }

    // A service name is interpolated into the interactive command line, where no quoting form
    // survives the tool's expansion. So the key is held to ASCII letters, digits, and the few
    // punctuation characters a qualified name uses, which closes injection while leaving
    // ordinary keys untouched.
    private static bool IsSafeKey(string key) => key.All(c =>
        char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or ':' or '_');

    // Whether a secret survives the interactive line unchanged. That line is interpreted text,
    // not raw bytes, so a plain value is limited to printable ASCII. Anything outside it takes
    // the encoded route.
    internal static string Encode(string secret)
    {
        // The printable range is space (0x20) through tilde (0x7E). Example: "pa ss" stays plain,
        // while "a\nb" or "é" is stored as the prefix followed by base64.
        var plain = secret.All(c => c >= ' ' && c <= '~') && !secret.StartsWith(EncodedPrefix, StringComparison.Ordinal);

        return plain
            ? secret
            : EncodedPrefix + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(secret));
    }

    internal static string Decode(string stored)
    {
        // Values without the prefix are returned as stored, which is what makes plain secrets
        // round-trip with no marker.
        if (!stored.StartsWith(EncodedPrefix, StringComparison.Ordinal)) return stored;

        try
        {
            // Slicing past the prefix leaves only the base64 payload; the prefix is 13 characters
            // long.
            return System.Text.Encoding.UTF8.GetString(
                Convert.FromBase64String(stored[EncodedPrefix.Length..]));
        }
        // A malformed payload is surfaced as the stored value rather than as a read failure.
        // The only writer of this prefix is Encode, whose payload is valid by construction, so
        // reaching this branch means a foreign or damaged entry, and returning it raw gives the
        // caller something inspectable.
        catch (FormatException) { return stored; }
    }

    private static SecretResult Unavailable() => SecretResult.Unavailable(
        Texts.Get("Hosting.MacKeychainStore.39"));

    [LoggerMessage(EventId = 10001, EventName = "Hosting.SecretToolFailed",
        Level = LogLevel.Warning, Message = "{Tool} {Operation} failed with exit code {ExitCode}")]
    private partial void LogToolFailed(string tool, string operation, int exitCode);
}
