/*
 * Tests account handling against the real OS secret store, secret-store chain fallback, remote URL
 * parsing and choosing an account for a remote. Each account test builds a new AccountService
 * through NewService. That service pairs an in-memory account store with the store that
 * SecretStoreFactory creates. Its providers talk to the shared server fixture. The tests then
 * check the service's results against both the service and the secret store directly. The chain,
 * URL and selector tests need neither the keyring nor the server.
 */
using Graft.Hosting.Accounts;
using Graft.Hosting.Providers;
using Graft.Hosting.Remotes;
using Graft.Hosting.Secrets;
using Microsoft.Extensions.Logging.Abstractions;

namespace Graft.Hosting.Tests;

/// <summary>
/// The account service with the real OS secret store (secret-tool against gnome-keyring): these
/// tests need a session bus with an unlocked keyring, e.g.
/// dbus-run-session -- sh -c 'echo pw | gnome-keyring-daemon --unlock --components=secrets; dotnet test ...'.
/// </summary>
[Collection("server")]
public sealed class AccountTests(ServerFixture server)
{
    private static readonly CancellationToken None = CancellationToken.None;

    /// <summary>
    /// Holds accounts and bindings only in memory, so every NewService call starts with no accounts
    /// and leaves nothing on disk.
    /// </summary>
    private sealed class MemoryAccountStore : IAccountStore
    {
        private IReadOnlyList<HostingAccount> _accounts = [];
        private IReadOnlyDictionary<string, string> _bindings = new Dictionary<string, string>();

        public IReadOnlyList<HostingAccount> LoadAccounts() => _accounts;

        /// <summary>
        /// ToList keeps a separate list, so later changes to the caller's list do not alter what
        /// LoadAccounts returns.
        /// </summary>
        public void SaveAccounts(IReadOnlyList<HostingAccount> accounts) => _accounts = accounts.ToList();

        public IReadOnlyDictionary<string, string> LoadBindings() => _bindings;

        public void SaveBindings(IReadOnlyDictionary<string, string> bindings) => _bindings = bindings;
    }

    /// <summary>
    /// Returns the secret store alongside the service so tests can check directly what was written
    /// to or removed from the keyring.
    /// </summary>
    private (AccountService Service, ISecretStore Secrets) NewService()
    {
        var secrets = SecretStoreFactory.Create(NullLoggerFactory.Instance);
        var service = new AccountService(new MemoryAccountStore(), secrets,
            new HostingProviderFactory(server.Http, NullLoggerFactory.Instance), NullLogger<AccountService>.Instance);
        return (service, secrets);
    }

    [Fact]
    public async Task AccountIsAddedListedTestedAndRemovedWithItsSecret()
    {
        var (service, secrets) = NewService();
        using var _ = service;

        // The token is padded with a space and a newline; the assertions below need the stored
        // secret to be "carol-7" exactly, and the login to be "carol", the user the server reports
        // for that token.
        var added = await service.AddAsync(new AddAccountRequest(HostingProviderKind.GitHub, server.BaseUrl, " carol-7\n", AccountAuthKind.Pat), None);
        // The failure message adds the keyring hint, because a locked or missing keyring is the
        // usual reason this step fails.
        Assert.True(added.IsSuccess, added.Failure?.Message + " (the secret store needs a session bus with an unlocked gnome-keyring)");
        var account = Assert.Single(service.List());
        Assert.Equal(("carol", "127.0.0.1"), (account.Login, account.Host));
        Assert.Equal("carol-7", (await secrets.GetAsync(SecretKeys.ForAccount(account.Id), None)).Value);
        Assert.Equal("carol", (await service.TestAsync(account.Id, None)).Value!.Login);

        // Removing an account must also delete its secret, so the key is checked again afterwards
        // and must report NotFound.
        var removed = await service.RemoveAsync(account.Id, None);
        Assert.True(removed.IsSuccess, removed.Failure?.Message);
        Assert.Empty(service.List());
        Assert.Equal(SecretStatus.NotFound, (await secrets.GetAsync(SecretKeys.ForAccount(account.Id), None)).Status);
        // Testing an id that was removed gives AccountNotFound, not an authentication error.
        Assert.Equal(HostingFailureKind.AccountNotFound, (await service.TestAsync(account.Id, None)).Failure!.Kind);
    }

    [Fact]
    public async Task AddIsRefusedWhenTheServerRejectsTheToken()
    {
        var (service, _) = NewService();
        using var __ = service;
        // The server rejects "bad-token", so the add fails as Unauthorized and no account is kept.
        var added = await service.AddAsync(new AddAccountRequest(HostingProviderKind.GitLab, server.BaseUrl, "bad-token", AccountAuthKind.Pat), None);
        Assert.Equal(HostingFailureKind.Unauthorized, added.Failure!.Kind);
        Assert.Empty(service.List());
    }

    /// <summary>
    /// Answers every call with the same status, giving the value "v" only for Ok. It counts calls
    /// so a test can see whether a later store in a chain was asked.
    /// </summary>
    private sealed class FixedStore(SecretStatus status) : ISecretStore
    {
        public int Calls { get; private set; }

        public string Name => status.ToString();

        public Task<SecretResult> SetAsync(string key, string secret, CancellationToken cancellationToken) => Answer();

        public Task<SecretResult> GetAsync(string key, CancellationToken cancellationToken) => Answer();

        public Task<SecretResult> DeleteAsync(string key, CancellationToken cancellationToken) => Answer();

        private Task<SecretResult> Answer()
        {
            Calls++;
            return Task.FromResult(new SecretResult(status, status == SecretStatus.Ok ? "v" : null, "m"));
        }
    }

    [Fact]
    public async Task ChainMovesOnOnlyFromAnUnavailableStore()
    {
        var last = new FixedStore(SecretStatus.Ok);
        // The first store is Unavailable, so the chain asks the next one and gets "v"; this raises
        // last.Calls to 1.
        Assert.Equal("v", (await new SecretStoreChain([new FixedStore(SecretStatus.Unavailable), last]).GetAsync("k", None)).Value);
        // NotFound is a real answer and ends the search, so last is not asked and its count stays
        // at 1.
        Assert.Equal(SecretStatus.NotFound, (await new SecretStoreChain([new FixedStore(SecretStatus.NotFound), last]).GetAsync("k", None)).Status);
        Assert.Equal(1, last.Calls);
        // An empty chain has no store to answer, so it reports Unavailable.
        Assert.Equal(SecretStatus.Unavailable, (await new SecretStoreChain([]).SetAsync("k", "s", None)).Status);
    }

    /// <summary>
    /// Cases include scp-style, ssh with a port and nested group, and https with user info,
    /// mixed-case host and trailing slash. A rejected case expects null for all three parts;
    /// example.com over http, a single path segment and a local path are all rejected.
    /// </summary>
    [Theory]
    [InlineData("git@github.com:Owner/Repo.git", "github.com", "Owner", "Repo")]
    [InlineData("ssh://git@gitlab.example.com:2222/group/sub/repo.git", "gitlab.example.com", "group/sub", "repo")]
    [InlineData("https://user@GitHub.com/owner/repo/", "github.com", "owner", "repo")]
    [InlineData("http://127.0.0.1:5123/owner/repo", "127.0.0.1", "owner", "repo")]
    [InlineData("http://example.com/owner/repo.git", null, null, null)]
    [InlineData("https://github.com/repo-only", null, null, null)]
    [InlineData("/srv/git/owner/repo.git", null, null, null)]
    public void RemoteUrlIsParsed(string url, string? host, string? owner, string? name)
    {
        var parsed = RemoteUrl.TryParse(url, out var remote);
        // Parsing must succeed exactly when the case gives a host.
        Assert.Equal(host is not null, parsed);
        if (parsed)
        {
            Assert.Equal((host, owner, name), (remote.Host, remote.Owner, remote.Name));
        }
    }

    [Fact]
    public void AccountIsSelectedByTheRemoteHost()
    {
        // Builds a GitHub PAT account whose id is also passed as the next two string arguments.
        HostingAccount Account(string id, string server) => new(id, HostingProviderKind.GitHub, server, id, id, AccountAuthKind.Pat, DateTimeOffset.UnixEpoch);
        HostingAccount[] accounts = [Account("a", "https://github.com"), Account("b", "https://github.com"), Account("c", "http://127.0.0.1:5000")];
        RemoteUrl.TryParse("git@github.com:o/r.git", out var github);
        RemoteUrl.TryParse("http://127.0.0.1:6000/o/r.git", out var local);

        // Two accounts match github.com and there is no binding, so no account is picked and both
        // are offered as candidates.
        var choice = AccountSelector.Select(accounts, github, null);
        Assert.Equal((null, true, 2), (choice.Account, choice.NeedsChoice, choice.Candidates.Count));
        Assert.Equal("b", AccountSelector.Select(accounts, github, "b").Account?.Id);
        // A binding to an id that is not in the list is dropped (BoundAccountId is null) and a
        // choice is asked for again.
        var deleted = AccountSelector.Select(accounts, github, "gone");
        Assert.Equal((null, true), (deleted.BoundAccountId, deleted.NeedsChoice));
        // The remote uses port 6000 and account c uses 5000, yet c is picked, so matching goes by
        // host, not port.
        Assert.Equal("c", AccountSelector.Select(accounts, local, null).Account?.Id);
    }
}
