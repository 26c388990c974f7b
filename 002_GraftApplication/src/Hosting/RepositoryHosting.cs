using Graft.Application.Repositories;
using Graft.Hosting;
using Graft.Hosting.Accounts;
using Graft.Hosting.Providers;
using Graft.Hosting.Remotes;
using Microsoft.Extensions.Logging;

namespace Graft.Application.Hosting;

/// <summary>
/// From a repository session to a fetch client: reads the main remote, parses it, and picks the
/// account that may touch it - the hosting stack, composed. Building the client is the provider
/// factory's job and the stored token is what <see cref="AccountService"/> vends; this type adds
/// only the session's remote read between them.
/// </summary>
public sealed partial class RepositoryHosting
{
    private readonly AccountService _accounts;
    private readonly IHostingProviderFactory _providers;
    private readonly ILogger<RepositoryHosting> _logger;

    public RepositoryHosting(
        AccountService accounts,
        IHostingProviderFactory providers,
        ILogger<RepositoryHosting> logger)
    {
        ArgumentNullException.ThrowIfNull(accounts);
        ArgumentNullException.ThrowIfNull(providers);
        ArgumentNullException.ThrowIfNull(logger);
        _accounts = accounts;
        _providers = providers;
        _logger = logger;
    }

    /// <summary>The account catalog this resolution reads: lets callers act on a connection.</summary>
    public AccountService Accounts => _accounts;

    /// <summary>
    /// Reads the session's main remote and resolves everything a fetch needs from it. A missing
    /// remote, an unsupported remote URL, a missing or ambiguous account, and a token failure are
    /// each a value in the result, never a throw - the caller picks the remote, picks the account,
    /// or enrolls one, and asks again.
    /// </summary>
    public async Task<HostingConnection> ConnectAsync(RepositorySession session, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);

        // A network-free read of the session's configuration; no provider or token is involved
        // before a remote is known.
        var url = await session.ReadMainRemoteUrlAsync(cancellationToken).ConfigureAwait(false);
        if (url is null)
        {
            // No repository key exists yet, so the log names none.
            LogConnected(HostingConnectionStatus.NoRemote, repository: null);
            return new HostingConnection(HostingConnectionStatus.NoRemote);
        }

        if (!RemoteUrl.TryParse(url, out var remote))
        {
            // The raw URL is not logged, only the status.
            LogConnected(HostingConnectionStatus.UnsupportedRemote, repository: null);
            return new HostingConnection(HostingConnectionStatus.UnsupportedRemote);
        }

        var selection = _accounts.SelectFor(remote);
        var account = selection.Account;
        if (account is null)
        {
            // Distinguishes several candidate accounts, where the user must choose, from none at
            // all, where the user must enroll one.
            var status = selection.NeedsChoice
                ? HostingConnectionStatus.ChooseAccount
                : HostingConnectionStatus.NoAccount;
            LogConnected(status, remote.Key);
            // The remote is returned even without an account so the caller can still show where
            // the repository lives.
            return new HostingConnection(status, remote);
        }

        var token = await _accounts.GetTokenAsync(account.Id, cancellationToken).ConfigureAwait(false);
        if (token.Failure is { } failure)
        {
            LogConnected(HostingConnectionStatus.Failed, remote.Key);
            // Only the failure message is carried; no token value is placed in a non-ready result.
            return new HostingConnection(HostingConnectionStatus.Failed, remote, account, Message: failure.Message);
        }

        LogConnected(HostingConnectionStatus.Ready, remote.Key);
        // The provider is built only on this path, after the token is in hand, so every non-ready
        // result leaves the provider and the token null.
        return new HostingConnection(
            HostingConnectionStatus.Ready,
            remote,
            account,
            _providers.Create(account.Provider, account.ServerUrl),
            token.Value);
    }

    /// <summary>
    /// Reads and parses the session's main remote in one step - the remote card's own read, which
    /// must not need a provider or a token: the card still has to say where the repository lives.
    /// Null when there is no remote or the main remote is not a form graft understands;
    /// <see cref="ConnectAsync"/> is this plus account selection on top.
    /// </summary>
    public static async Task<RemoteRepositoryRef?> ReadRemoteAsync(
        RepositorySession session,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        var url = await session.ReadMainRemoteUrlAsync(cancellationToken).ConfigureAwait(false);
        // A URL that does not parse gives the same null as no remote at all; callers needing to
        // tell them apart use ConnectAsync.
        return url is not null && RemoteUrl.TryParse(url, out var remote) ? remote : null;
    }

    [LoggerMessage(
        EventId = 6950,
        EventName = "App.HostingConnected",
        Level = LogLevel.Debug,
        Message = "Hosting connection: {Status} for {Repository}")]
    private partial void LogConnected(HostingConnectionStatus status, string? repository);
}
