namespace Graft.Hosting.OAuth;

using System.CodeDom.Compiler;

using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;

using Graft.Core.Text;
using Graft.Hosting.Accounts;
using Graft.Hosting.Providers;

/// <summary>
///     RFC 8628 device-authorization grant against a GitHub-/GitLab-style OAuth
///     endpoint pair: post the client id, receive a short user code plus a
///     device code, then poll the token endpoint on the server-mandated
///     interval until the signed-in user approves, answers "no", or the codes
///     run out.
///     Public-client flow: only the client id is sent, never a secret, so a
///     desktop binary can ship it safely. The start call is explicit and
///     awaitable so the caller can show the user code before a browser is even
///     opened; only <see cref="PollAsync" /> waits on the user.
/// </summary>
public sealed partial class DeviceFlowClient(HttpClient http, ILogger<DeviceFlowClient> logger, Func<TimeSpan, CancellationToken, Task>? delay = null) {
    private const int DefaultIntervalSeconds = 5;
    private const int SlowDownStepSeconds = 5;
    private const int MaxConsecutiveNetworkFailures = 3;
    private const string GrantType = "urn:ietf:params:oauth:grant-type:device_code";

    private readonly HttpClient _http = http ?? throw new ArgumentNullException(nameof(http));
    private readonly ILogger<DeviceFlowClient> _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    /// <summary>
    /// The delay can be injected so tests can run the polling loop without waiting in real time.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay = delay ?? Task.Delay;

    /// <summary>
    ///     Posts the client id to the provider's device-code endpoint and
    ///     parses the user-facing codes. Never prompts; the caller presents
    ///     the user code however its surface sees fit.
    /// </summary>
    public async Task<HostingResult<DeviceCodeInfo>> StartAsync(DeviceFlowEndpoints endpoints, string clientId, CancellationToken cancellationToken) {
        ArgumentNullException.ThrowIfNull(endpoints);
        ArgumentException.ThrowIfNullOrWhiteSpace(clientId);

        HostingResult<System.Text.Json.JsonDocument> response = await PostAsync(endpoints.DeviceCodeUrl, [("client_id", clientId), ("scope", endpoints.Scope)], cancellationToken).ConfigureAwait(false);
        if (response.Failure is { } failure) {
            return HostingResult.Fail<DeviceCodeInfo>(failure);
        }

        using System.Text.Json.JsonDocument document = response.Value!;
        System.Text.Json.JsonElement root = document.RootElement;
        string? deviceCode = root.String("device_code");
        string? userCode = root.String("user_code");
        // Both spellings of the verification field are accepted, because a provider may send
        // either key.
        string? verification = root.String("verification_uri") ?? root.String("verification_url");
        // A reply lacking either code or an absolute verification URI is treated as a rejection,
        // and any error text the reply contains is surfaced.
        if (deviceCode == null || userCode == null || !Uri.TryCreate(verification, UriKind.Absolute, out Uri? verificationUri)) {
            string? detail = root.String("error_description") ?? root.String("error");
            LogStartRejected(endpoints.DeviceCodeUrl.Host, root.String("error"));
            return HostingResult.Fail<DeviceCodeInfo>(HostingFailureKind.Http,
                $"{Texts.Get("Hosting.DeviceFlowClient.7")}{(detail == null ? "." : ": " + detail)}{Texts.Get("Hosting.DeviceFlowClient.8")}");
        }

        // The complete URI is optional; a missing or relative value becomes null instead of
        // failing the start.
        Uri? complete = Uri.TryCreate(root.String("verification_uri_complete"), UriKind.Absolute, out Uri? parsedComplete) ? parsedComplete : null;
        // Intervals and lifetimes are clamped to at least one second, so a zero or negative value
        // cannot produce a tight loop or an immediate expiry. Defaults are 5 s and 900 s.
        TimeSpan interval = TimeSpan.FromSeconds(Math.Max(1, root.Number("interval") ?? DefaultIntervalSeconds));
        TimeSpan expiresIn = TimeSpan.FromSeconds(Math.Max(1, root.Number("expires_in") ?? 900));
        LogStarted(endpoints.DeviceCodeUrl.Host, (int)interval.TotalSeconds, (int)expiresIn.TotalSeconds);
        return HostingResult.Ok(new DeviceCodeInfo(deviceCode, userCode, verificationUri, complete, interval, expiresIn));
    }

    /// <summary>
    ///     Polls the token endpoint until the code is approved, denied, or
    ///     expires; honours the server's <c>slow_down</c> backoff request and
    ///     the advertised interval. Transient network blips are retried up to
    ///     three times in a row before the flow is abandoned.
    /// </summary>
    public async Task<DeviceFlowResult> PollAsync(DeviceFlowEndpoints endpoints, string clientId, DeviceCodeInfo code, CancellationToken cancellationToken) {
        ArgumentNullException.ThrowIfNull(endpoints);
        ArgumentException.ThrowIfNullOrWhiteSpace(clientId);
        ArgumentNullException.ThrowIfNull(code);
        // Polled until the user approves, the codes expire, or the caller cancels.

        TimeSpan interval = code.Interval;
        // Counts the sum of the intervals slept rather than wall-clock time, so the request
        // round-trips are not included in the expiry budget.
        TimeSpan waited = TimeSpan.Zero;
        int networkFailures = 0;
        do {
            // The wait precedes the first poll because the server asks clients to wait one
            // interval before asking for a token.
            await _delay(interval, cancellationToken).ConfigureAwait(false);
            waited += interval;

            HostingResult<System.Text.Json.JsonDocument> response = await PostAsync(endpoints.TokenUrl,
                [("client_id", clientId), ("device_code", code.DeviceCode), ("grant_type", GrantType)],
                cancellationToken).ConfigureAwait(false);
            if (response.Failure is { } failure) {
                // Transient network blips are retried; only a streak abandons the flow.
                networkFailures++;
                LogPollFailed(failure.Kind, networkFailures);
                if (networkFailures >= MaxConsecutiveNetworkFailures) {
                    // Cancellation by the caller is not counted here; it propagates as an
                    // exception from the delay or the send.
                    return new DeviceFlowResult(DeviceFlowStatus.Failed, Message: failure.Message);
                }
            } else {
                // Any parsed reply ends the failure streak, so only three failures in a row
                // abandon the flow.
                networkFailures = 0;
                using (System.Text.Json.JsonDocument document = response.Value!) {
                    System.Text.Json.JsonElement root = document.RootElement;
                    string? accessToken = root.String("access_token");
                    // An empty access token counts as no token and falls through to error
                    // handling.
                    if (accessToken is { Length: > 0 }) {
                        LogAuthorized(endpoints.TokenUrl.Host);
                        return new DeviceFlowResult(DeviceFlowStatus.Authorized, accessToken);
                    }

                    string? error = root.String("error");
                    switch (error) {
                        case "authorization_pending":
                            // This continue jumps to the loop condition, so an expiry check still
                            // runs after each pending answer.
                            continue;
                        case "slow_down": {
                            // Servers MAY send a new interval alongside the request.
                            long? newInterval = root.Number("interval");
                            // A server-sent interval is taken only when it is longer than the
                            // current one; otherwise the interval grows by five seconds. For
                            // example, 5 s followed by slow_down with no interval gives 10 s, and
                            // slow_down with interval 20 gives 20 s.
                            interval = newInterval is { } wanted && wanted > interval.TotalSeconds ? TimeSpan.FromSeconds(wanted) : interval + TimeSpan.FromSeconds(SlowDownStepSeconds);
                            LogSlowDown((int)interval.TotalSeconds);
                            continue;
                        }
                        case "expired_token":
                            return new DeviceFlowResult(DeviceFlowStatus.Expired, Message: Texts.Get("Hosting.DeviceFlowClient.9"));
                        case "access_denied":
                            return new DeviceFlowResult(DeviceFlowStatus.Denied, Message: Texts.Get("Hosting.DeviceFlowClient.10"));
                        default: {
                            // No token and an unknown error: abandon rather than spin forever.
                            LogPollRejected(error);
                            string? description = root.String("error_description") ?? error;
                            return new DeviceFlowResult(DeviceFlowStatus.Failed,
                                Message: description == null ? Texts.Get("Hosting.DeviceFlowClient.11") : Texts.Format("Hosting.DeviceFlowClient.12", description));
                        }
                    }
                }
            }
        } while (waited < code.ExpiresIn);
        // Otherwise the codes run out, mirroring the explicit `expired_token`.
        return new DeviceFlowResult(DeviceFlowStatus.Expired, Message: Texts.Get("Hosting.DeviceFlowClient.9"));
    }

    // --- transport ---

    private async Task<HostingResult<System.Text.Json.JsonDocument>> PostAsync(Uri url, (string Name, string Value)[] form, CancellationToken cancellationToken) {
        using HttpRequestMessage request = new(HttpMethod.Post, url) { Content = new FormUrlEncodedContent(form.Select(p => new KeyValuePair<string, string>(p.Name, p.Value))) };
        // Without a JSON Accept header, GitHub answers in form-encoding, which the parser below
        // would reject.
        request.Headers.Accept.ParseAdd("application/json");
        request.Headers.UserAgent.Add(new ProductInfoHeaderValue("Graft", "1"));

        try {
            using HttpResponseMessage response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // The body is read whatever the status code, because OAuth error replies such as
            // authorization_pending arrive as JSON with a 4xx status.
            string body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            try {
                return HostingResult.Ok(System.Text.Json.JsonDocument.Parse(body));
            } catch (System.Text.Json.JsonException) {
                return HostingResult.Fail<System.Text.Json.JsonDocument>(HostingFailureKind.InvalidResponse,
                    Texts.Format("Hosting.DeviceFlowClient.13", ((int)response.StatusCode).ToString(System.Globalization.CultureInfo.InvariantCulture)));
            }
        } catch (HttpRequestException) {
            return HostingResult.Fail<System.Text.Json.JsonDocument>(HostingFailureKind.Network, Texts.Format("Hosting.DeviceFlowClient.14", url.Host));
        } catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) {
            return HostingResult.Fail<System.Text.Json.JsonDocument>(HostingFailureKind.Network, Texts.Format("Hosting.DeviceFlowClient.15", url.Host));
        }
    }

    [LoggerMessage(EventId = 10300, EventName = "Hosting.DeviceFlowStarted", Level = LogLevel.Information, Message =
        "Device flow started on {Host}: poll every {IntervalSeconds} s, codes valid {ExpiresSeconds} s")]
    private partial void LogStarted(string host, int intervalSeconds, int expiresSeconds);

    [LoggerMessage(EventId = 10301, EventName = "Hosting.DeviceFlowStartRejected", Level = LogLevel.Warning, Message = "Device flow on {Host} rejected: {Error}")]
    private partial void LogStartRejected(string host, string? error);

    [LoggerMessage(EventId = 10302, EventName = "Hosting.DeviceFlowSlowDown", Level = LogLevel.Debug, Message = "Server asked to slow down; interval is now {IntervalSeconds} s")]
    private partial void LogSlowDown(int intervalSeconds);

    [LoggerMessage(EventId = 10303, EventName = "Hosting.DeviceFlowAuthorized", Level = LogLevel.Information, Message = "Device flow on {Host} authorized")]
    private partial void LogAuthorized(string host);

    [LoggerMessage(EventId = 10304, EventName = "Hosting.DeviceFlowPollFailed", Level = LogLevel.Warning, Message = "Device flow poll failed: {Kind} (consecutive failures: {Count})")]
    private partial void LogPollFailed(HostingFailureKind kind, int count);

    [LoggerMessage(EventId = 10305, EventName = "Hosting.DeviceFlowPollRejected", Level = LogLevel.Warning, Message = "Device flow poll rejected: {Error}")]
    private partial void LogPollRejected(string? error);
}
