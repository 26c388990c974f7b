namespace Graft.Hosting.Remotes;

/// <summary>
/// Reads the hosting location out of a git remote URL: scp-like ssh (<c>git@host:owner/repo.git</c>),
/// <c>ssh://</c>, <c>https://</c>, and <c>http://</c> to a loopback address (a local server).
/// </summary>
public static class RemoteUrl
{
    public static bool TryParse(string url, out RemoteRepositoryRef remote)
    {
        remote = null!;
        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }

        var text = url.Trim();
        string host;
        string path;
        if (text.Contains("://", StringComparison.Ordinal))
        {
            if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Host))
            {
                return false;
            }

            // Plain http is only taken for a server on this machine, as the account's server
            // address is (HostingServer.Normalize).
            var supported = uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == "ssh"
                || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback);
            if (!supported)
            {
                return false;
            }

            host = uri.Host;
            path = Uri.UnescapeDataString(uri.AbsolutePath);
        }
        else
        {
            // scp-like form: [user@]host:path; a drive letter or a local path has no such shape.
            var colon = text.IndexOf(':');
            var slash = text.IndexOf('/');
            if (colon <= 0 || (slash >= 0 && slash < colon))
            {
                return false;
            }

            host = text[..colon];
            var at = host.LastIndexOf('@');
            host = at >= 0 ? host[(at + 1)..] : host;
            if (host.Length <= 1)
            {
                return false;
            }

            path = text[(colon + 1)..];
        }

        path = path.Trim('/');
        if (path.EndsWith(".git", StringComparison.OrdinalIgnoreCase))
        {
            path = path[..^4];
        }

        var last = path.LastIndexOf('/');
        if (last <= 0 || last == path.Length - 1 || path.Contains("//", StringComparison.Ordinal))
        {
            return false;
        }

        remote = new RemoteRepositoryRef(host.Trim('[', ']').ToLowerInvariant(), path[..last], path[(last + 1)..]);
        return true;
    }
}
