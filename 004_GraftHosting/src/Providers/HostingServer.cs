/*
 * Turns a typed server address into a canonical base URL for a provider kind, or into a failed
 * result of kind InvalidInput with a localized message. Blank input falls back to the kind's
 * default public host. Any other input is trimmed, given a scheme if it lacks one, parsed, checked
 * in turn and then rebuilt.
 */
using Graft.Core.Text;

namespace Graft.Hosting.Providers;
using System.Net.Http;
using Graft.Hosting.Accounts;

public static class HostingServer
{
    public static string DefaultUrl(HostingProviderKind kind) => kind switch
    {
        HostingProviderKind.GitHub => "https://github.com",
        HostingProviderKind.GitLab => "https://gitlab.com",
        HostingProviderKind.Bitbucket => "https://bitbucket.org",
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };

    public static HostingResult<string> Normalize(HostingProviderKind kind, string? input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return HostingResult.Ok(DefaultUrl(kind));
        }

        var trimmed = input.Trim();
        if (!trimmed.Contains("://", StringComparison.Ordinal))
        {
            trimmed = "https://" + trimmed;
        }

        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var parsed) || string.IsNullOrEmpty(parsed.Host))
        {
            return HostingResult.Fail<string>(HostingFailureKind.InvalidInput, Texts.Format("Hosting.HostingServer.27", input));
        }

        // Plain http is accepted only for loopback hosts. Any other scheme, including http to a
        // remote host, fails.
        if (parsed.Scheme != Uri.UriSchemeHttps && !(parsed.Scheme == Uri.UriSchemeHttp && parsed.IsLoopback))
        {
            return HostingResult.Fail<string>(HostingFailureKind.InvalidInput, Texts.Get("Hosting.HostingServer.28"));
        }

        if (kind == HostingProviderKind.Bitbucket && !parsed.Host.Equals("bitbucket.org", StringComparison.OrdinalIgnoreCase))
        {
            return HostingResult.Fail<string>(HostingFailureKind.InvalidInput, Texts.Get("Hosting.HostingServer.29"));
        }

        if (!string.IsNullOrEmpty(parsed.UserInfo) || !string.IsNullOrEmpty(parsed.Query) || !string.IsNullOrEmpty(parsed.Fragment))
        {
            return HostingResult.Fail<string>(HostingFailureKind.InvalidInput, Texts.Get("Hosting.HostingServer.30"));
        }

        // Trailing slashes are dropped and the authority keeps any port, so a path ending
        // "/group/" gives the same URL as "/group". A bare host has AbsolutePath "/", which trims
        // to empty.
        var path = parsed.AbsolutePath.TrimEnd('/');
        return HostingResult.Ok(parsed.Scheme + "://" + parsed.Authority + path);
    }
}
