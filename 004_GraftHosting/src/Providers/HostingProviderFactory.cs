/*
 * Builds the hosting provider for a chosen kind and server URL. One HostingHttpClient, made once
 * in the constructor with its own logger, is shared by every provider this factory creates.
 */
using Microsoft.Extensions.Logging;

namespace Graft.Hosting.Providers;
using System.Net.Http;
using Graft.Hosting.Accounts;

public sealed class HostingProviderFactory : IHostingProviderFactory
{
    private readonly HostingHttpClient _client;

    public HostingProviderFactory(HttpClient http, ILoggerFactory loggerFactory)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(loggerFactory);
        _client = new HostingHttpClient(http, loggerFactory.CreateLogger<HostingHttpClient>());
    }

    public IHostingProvider Create(HostingProviderKind kind, string serverUrl)
    {
        // A blank URL is rejected before the kind is looked at. A kind outside the three handled
        // values throws ArgumentOutOfRangeException rather than returning null.
        ArgumentException.ThrowIfNullOrWhiteSpace(serverUrl);
        return kind switch
        {
            HostingProviderKind.GitHub => new GitHubProvider(serverUrl, _client),
            HostingProviderKind.GitLab => new GitLabProvider(serverUrl, _client),
            HostingProviderKind.Bitbucket => new BitbucketProvider(serverUrl, _client),
            _ => throw new ArgumentOutOfRangeException(nameof(kind)),
        };
    }
}
