namespace Graft.Core.Git;

/// <summary>
/// The git author identity of a repository: the <c>user.name</c> / <c>user.email</c> pair applied to
/// new commits, with the local repository configuration taking precedence over the global one.
/// </summary>
/// <param name="LocalName">The value of <c>user.name</c> set in the repository's local configuration, or <see langword="null"/> when only the global scope applies.</param>
/// <param name="LocalEmail">The value of <c>user.email</c> set in the repository's local configuration, or <see langword="null"/> when only the global scope applies.</param>
/// <param name="GlobalName">The value of <c>user.name</c> from the global configuration, if any.</param>
/// <param name="GlobalEmail">The value of <c>user.email</c> from the global configuration, if any.</param>
public sealed record GitIdentity(string? LocalName, string? LocalEmail, string? GlobalName, string? GlobalEmail)
{
    /// <summary>Whether either half is set locally and therefore overrides the global scope.</summary>
    public bool HasLocal => LocalName is not null || LocalEmail is not null;

    /// <summary>The effective name: local first, then global.</summary>
    public string? EffectiveName => LocalName ?? GlobalName;

    /// <summary>The effective email: local first, then global.</summary>
    public string? EffectiveEmail => LocalEmail ?? GlobalEmail;
}
