/*
 * Runs the OAuth device flow for GitHub and GitLab against the fixture server. It starts the flow,
 * polls until a token is issued, then signs in with that token. The delay function is injected and
 * only records the requested waits, so polling runs without real sleeps.
 */
using Graft.Hosting.Accounts;
using Graft.Hosting.OAuth;
using Microsoft.Extensions.Logging.Abstractions;

namespace Graft.Hosting.Tests;

[Collection("server")]
public sealed class DeviceFlowTests(ServerFixture server)
{
    [Theory]
    [InlineData(HostingProviderKind.GitHub)]
    [InlineData(HostingProviderKind.GitLab)]
    public async Task FirstPollIsPendingThenTheTokenSignsIn(HostingProviderKind kind)
    {
        var waits = new List<TimeSpan>();
        // The delegate records each wait and finishes at once, so the test never actually sleeps
        // between polls.
        var client = new DeviceFlowClient(server.Http, NullLogger<DeviceFlowClient>.Instance, (wait, _) =>
        {
            waits.Add(wait);
            return Task.CompletedTask;
        });
        var endpoints = DeviceFlowEndpoints.For(kind, server.BaseUrl)!;

        var code = (await client.StartAsync(endpoints, "graft-test", CancellationToken.None)).Value!;
        var result = await client.PollAsync(endpoints, "graft-test", code, CancellationToken.None);

        Assert.Equal(DeviceFlowStatus.Authorized, result.Status);
        // Exactly two waits are recorded during the poll loop.
        Assert.Equal(2, waits.Count);
        // Proves that the issued token works by asking the provider for the current user with it.
        var user = await server.Provider(kind).GetCurrentUserAsync(result.Token!, CancellationToken.None);
        Assert.Equal("octocat", user.Value!.Login);
    }
}
