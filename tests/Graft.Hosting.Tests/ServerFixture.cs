/*
 * Runs one in-process server per test collection and gives tests a shared HttpClient, providers
 * pointed at that server, and fresh repository references. InitializeAsync must finish before
 * Provider is called, because BaseUrl stays empty until then.
 */
using Graft.Hosting.Accounts;
using Graft.Hosting.Providers;
using Graft.Hosting.Remotes;
using Graft.Stubs.Hosting;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging.Abstractions;

namespace Graft.Hosting.Tests;

/// <summary>The stand-in hosting server, started in-process on a free 127.0.0.1 port.</summary>
public sealed class ServerFixture : IAsyncLifetime
{
    private WebApplication? _app;

    public string BaseUrl { get; private set; } = "";

    public HttpClient Http { get; } = new() { Timeout = TimeSpan.FromSeconds(30) };

    public IHostingProvider Provider(HostingProviderKind kind) =>
        new HostingProviderFactory(Http, NullLoggerFactory.Instance).Create(kind, BaseUrl);

    /// <summary>A repository of its own for each test, so tests do not see each other's state.</summary>
    public static RemoteRepositoryRef NewRepository(string owner = "team") =>
        new("127.0.0.1", owner, "repo-" + Guid.NewGuid().ToString("N")[..8]);

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS pick a free port, and the real address is known only after
        // StartAsync, so BaseUrl is read afterwards.
        _app = StandInServer.Build(["--urls", "http://127.0.0.1:0"]);
        await _app.StartAsync();
        BaseUrl = _app.Urls.Single();
    }

    public async Task DisposeAsync()
    {
        Http.Dispose();
        if (_app is not null)
        {
            await _app.DisposeAsync();
        }
    }
}

/// <summary>
/// All tests in the "server" collection share a single ServerFixture instance.
/// </summary>
[CollectionDefinition("server")]
public sealed class ServerCollection : ICollectionFixture<ServerFixture>;
