using System.Text.Json.Nodes;

namespace Graft.Application.Licensing;

/// <summary>
/// What a surface asks of the server: activate a key, start a trial, exchange a token for a
/// fresh one, or free the seat. The key, the token and the device are the whole of what goes out.
/// </summary>
public sealed class LicenseServerClient
{
    private readonly HttpClient _http;
    private readonly Uri _server;

    public LicenseServerClient(HttpClient http, Uri server)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(server);

        _http = http;
        // Uri resolution replaces the last segment of a base without a trailing slash, so one is
        // added to keep relative paths such as api/v1/activate under the base path.
        _server = server.AbsoluteUri.EndsWith('/') ? server : new Uri(server.AbsoluteUri + "/");
    }

    public Task<LicenseCall> ActivateAsync(string key, string device, string deviceName, CancellationToken cancellationToken) =>
        PostAsync("api/v1/activate", new JsonObject { ["key"] = key, ["device"] = device, ["deviceName"] = deviceName }, cancellationToken);

    public Task<LicenseCall> StartTrialAsync(string device, CancellationToken cancellationToken) =>
        PostAsync("api/v1/trial", new JsonObject { ["device"] = device }, cancellationToken);

    public Task<LicenseCall> RefreshAsync(string token, CancellationToken cancellationToken) =>
        PostAsync("api/v1/refresh", new JsonObject { ["token"] = token }, cancellationToken);

    /// <summary>True when the seat has been freed (or there was nothing to free).</summary>
    public async Task<bool> DeactivateAsync(string token, CancellationToken cancellationToken)
    {
        var answer = await PostAsync("api/v1/deactivate", new JsonObject { ["token"] = token }, cancellationToken);
        // Only an answer with no problem counts as freed; being offline reads as not freed.
        return !answer.Offline && answer.Problem is null;
    }

    private async Task<LicenseCall> PostAsync(string path, JsonObject body, CancellationToken cancellationToken)
    {
        try
        {
            using var content = new StringContent(body.ToJsonString(), System.Text.Encoding.UTF8, "application/json");
            using var response = await _http.PostAsync(new Uri(_server, path), content, cancellationToken);
            var text = await response.Content.ReadAsStringAsync(cancellationToken);

            // The body is the same whether it is an answer or an error; only 200 carries a token.
            JsonNode? document;
            try
            {
                document = JsonNode.Parse(text);
            }
            catch (Exception exception) when (exception is System.Text.Json.JsonException or FormatException)
            {
                // A body that is not JSON is treated like no answer, so a proxy page or truncated
                // reply never reads as a refusal that could drop the token.
                return LicenseCall.Unreachable;
            }

            if (document is not JsonObject obj)
            {
                return LicenseCall.Unreachable;
            }
            // A token is taken only from a success status with a string token; anything else is a
            // refusal, with "Refused" when the body names no error.
            return response.IsSuccessStatusCode && obj["token"] is JsonValue valueOf && valueOf.TryGetValue<string>(out var token)
                ? LicenseCall.Issued(token)
                : LicenseCall.Refused(obj["error"]?.GetValue<string>() ?? "Refused");
        }
        catch (Exception exception) when (
            exception is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            // The server is not there to be asked. Everything else the server can do with these
            // calls — refuse, revoke, run out of seats — comes back as a problem, not as this.
            return LicenseCall.Unreachable;
        }
    }
}
