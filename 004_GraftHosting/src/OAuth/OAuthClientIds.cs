namespace Graft.Hosting.OAuth;

using Graft.Hosting.Accounts;

/// <summary>
///     Resolves the OAuth client id to use when connecting a host. An id is
///     tied to the OAuth application registered for one host, so a cloud host
///     and an enterprise install need different ids; self-hosted instances
///     supply theirs through configuration rather than a built-in default.
/// </summary>
public static class OAuthClientIds {
    /// <summary>
    ///     Picks the client id whose key matches the host's URL host first
    ///     (a self-hosted install knows its own registration), then the provider
    ///     kind name. Keys compare ordinally-insensitively because host names
    ///     are usually typed lower-case; values are trimmed so stray
    ///     white-space from configuration is dropped.
    /// </summary>
    /// <returns>
    ///     The configured client id, or <see langword="null" /> when none matches.
    /// </returns>
    public static string? Resolve(IReadOnlyDictionary<string, string> configured, HostingProviderKind kind, string serverUrl) {
        // An exact host key outranks the provider-kind fallback.

        ArgumentNullException.ThrowIfNull(configured);
        ArgumentException.ThrowIfNullOrWhiteSpace(serverUrl);

        // This throws UriFormatException when serverUrl is not an absolute URI.
        string host = new Uri(serverUrl).Host;
        // Two passes are made so that a host key wins no matter where it falls in dictionary
        // order. Entries with blank values are skipped and the search continues.
        foreach (KeyValuePair<string, string> entry in configured) {
            if (string.Equals(entry.Key, host, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(entry.Value)) {
                return entry.Value.Trim();
            }
        }

        foreach (KeyValuePair<string, string> entry in configured) {
            // The enum name, such as "GitHub", is matched case-insensitively, so "github" also
            // works as a key.
            if (string.Equals(entry.Key, kind.ToString(), StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(entry.Value)) {
                return entry.Value.Trim();
            }
        }
        return null;
    }
}
