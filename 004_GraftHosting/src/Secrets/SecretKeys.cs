using System.Diagnostics.CodeAnalysis;

namespace Graft.Hosting.Secrets;

/// <summary>
/// The keychain keys Graft itself writes, kept in one place so a secret and the reference that
/// points at it can never drift apart.
/// </summary>
public static class SecretKeys
{
    /// <summary>The prefix every Graft secret key carries.</summary>
    public const string Prefix = "graft:";

    /// <summary>The key under which a named account's secret is stored.</summary>
    public static string ForAccount(string accountId)
    {
        // A blank id is refused so no secret is ever stored under the bare prefix alone.
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        // Example: account "work" is stored under "graft:work". The colon is among the characters
        // the macOS store accepts in a key.
        return Prefix + accountId;
    }
}
