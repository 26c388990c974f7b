using Graft.Hosting.Accounts;
using Graft.Hosting.Providers;
using Graft.Hosting.Remotes;

namespace Graft.Application.Hosting;

/// <summary>
/// The outcome of resolving a repository's hosting connection: where it points, which account it
/// uses there, and a fetch client aimed at it - or an explanation of why that could not be
/// established. The non-ready statuses are user-facing states, not errors:
/// <see cref="HostingConnectionStatus.ChooseAccount"/>, for one, asks the user to pick an
/// account rather than guessing one.
/// </summary>
public sealed record HostingConnection(
    HostingConnectionStatus Status,
    RemoteRepositoryRef? Remote = null,
    HostingAccount? Account = null,
    IHostingProvider? Provider = null,
    string? Token = null,
    string? Message = null)
{
    /// <summary>True when <see cref="Provider"/> is configured with a token and a remote is known.</summary>
    public bool IsReady =>
        Status == HostingConnectionStatus.Ready
        && Provider is not null
        && Token is not null
        && Remote is not null;

    /// <summary>Names the remote and the account only, so the token never reaches a log or a debugger view.</summary>
    public override string ToString() =>
        $"HostingConnection {{ Status = {Status}, Remote = {Remote?.Key}, Account = {Account?.Id} }}";
}
