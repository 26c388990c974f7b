namespace Graft.Hosting.Remotes;

/// <summary>
/// Where a repository lives on a hosting service, read from a remote URL.
/// </summary>
/// <param name="Host">The host name, lower-case, without port.</param>
/// <param name="Owner">Everything before the last path segment: a user, an organisation or a
/// GitLab group path (which may hold '/').</param>
/// <param name="Name">The repository name, without ".git".</param>
public sealed record RemoteRepositoryRef(string Host, string Owner, string Name)
{
    /// <summary>The full path on the host, <c>owner/name</c> (GitLab's project id).</summary>
    public string Path => Owner + "/" + Name;

    /// <summary>The key a repository binding is stored under: host and path, lower-case.</summary>
    public string Key => (Host + "/" + Path).ToLowerInvariant();
}
