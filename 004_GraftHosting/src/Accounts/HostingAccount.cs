using System.Text.Json.Serialization;

namespace Graft.Hosting.Accounts;

/// <summary>
/// One configured hosting account: a (provider, instance, login) triple plus how
/// it authenticates. This is the metadata we persist; the token itself never lives
/// here, so the auth kind is stored but the secret isn't.
/// </summary>
public sealed record HostingAccount(
    string Id,                 // e.g. "github:alice", the account handle
    HostingProviderKind Provider,
    string ServerUrl,          // https://github.com or a self-hosted instance
    string Login,
    string DisplayName,
    AccountAuthKind Auth,
    DateTimeOffset Created)
{
    /// <summary>
    /// Derived from ServerUrl on each read and not persisted, so it cannot drift from it; a
    /// relative or malformed ServerUrl makes the Uri constructor throw here.
    /// </summary>
    [JsonIgnore]
    public string Host => new Uri(this.ServerUrl).Host;
}
