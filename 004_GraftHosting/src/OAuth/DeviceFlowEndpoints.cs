namespace Graft.Hosting.OAuth;

using Graft.Hosting.Accounts;

/// <summary>
///     The two HTTP endpoints a device-authorization grant needs, plus the
///     scope to request. URLs are absolute so a self-hosted server keeps any
///     path prefix between its origin and the OAuth route.
/// </summary>
public sealed record DeviceFlowEndpoints(Uri DeviceCodeUrl, Uri TokenUrl, string Scope) {
    /// <summary>
    ///     The endpoints a provider's device-authorization grant is served at.
    /// </summary>
    /// <returns>
    ///     The endpoints, or <see langword="null" /> when the provider offers
    ///     no device-authorization grant.
    /// </returns>
    /// <exception cref="ArgumentNullException">
    ///     <paramref name="serverUrl" /> is <see langword="null" />.
    /// </exception>
    /// <exception cref="ArgumentException">
    ///     <paramref name="serverUrl" /> is empty or consists only of white-space
    ///     characters.
    /// </exception>
    public static DeviceFlowEndpoints? For(HostingProviderKind kind, string serverUrl) {
        ArgumentException.ThrowIfNullOrWhiteSpace(serverUrl);

        // Keep the path prefix between the origin and the OAuth route.
        string baseUrl = serverUrl.TrimEnd('/');
        // Provider kinds without a device grant return null instead of throwing, so callers can
        // offer another sign-in path.
        return kind switch {
            HostingProviderKind.GitHub => new DeviceFlowEndpoints(new Uri(baseUrl + "/login/device/code"), new Uri(baseUrl + "/login/oauth/access_token"), "repo read:user"),
            HostingProviderKind.GitLab => new DeviceFlowEndpoints(new Uri(baseUrl + "/oauth/authorize_device"), new Uri(baseUrl + "/oauth/token"), "api"),
            _ => null,
        };
    }
}
