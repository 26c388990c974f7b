/*
 * Sends HTTP requests to a hosting service and turns network, status and response-shape failures
 * into a HostingResult instead of exceptions. SendAsync, SendTextAsync and SendActionAsync differ
 * only in how a successful body is mapped (parsed JSON, raw text, or ignored as true), and all run
 * through SendCoreAsync. SendCoreAsync adds a User-Agent, logs, sends, buffers the body and then
 * either maps it or passes a non-success response to MapError. MapError classifies by status code,
 * detects rate limits from headers, derives a retry delay and appends a shortened server message
 * where it applies. Transport errors and the client's own timeout become Network failures, and a
 * body the mapper cannot read becomes InvalidResponse.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

using Graft.Core.Text;

using Microsoft.Extensions.Logging;

namespace Graft.Hosting.Providers;

/// <summary>
/// Executes provider HTTP requests uniformly: per-operation overall timeout (read from the client,
/// configured centrally), identifying User-Agent, and typed lint mapping of failures. Specific status
/// codes are mapped through <see cref="MapError"/>; network failures and timeouts are kept
/// distinguishable from provider answers.
/// </summary>
internal sealed partial class HostingHttpClient
{
	/// <summary>
	/// Longer server messages are cut to this many characters plus an ellipsis, so a 250-character
	/// message keeps its first 200 characters.
	/// </summary>
	private const int MaxServerMessageLength = 200;

	private readonly HttpClient _http;
	private readonly ILogger<HostingHttpClient> _logger;

	public HostingHttpClient(HttpClient http, ILogger<HostingHttpClient> logger)
	{
		ArgumentNullException.ThrowIfNull(http);
		ArgumentNullException.ThrowIfNull(logger);

		_http = http;
		_logger = logger;
	}

	public Task<HostingResult<T>> SendAsync<T>(
		    HttpRequestMessage request,
		    Func<JsonElement, T> map,
		    CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(map);
		return SendCoreAsync(request, body =>
		{
			// The document is disposed as soon as map returns, so map must copy out what it needs
			// instead of keeping the JsonElement; malformed JSON throws JsonException, which
			// SendCoreAsync turns into InvalidResponse.
			using var document = JsonDocument.Parse(body);
			return map(document.RootElement);
		}, cancellationToken);
	}

	public Task<HostingResult<string>> SendTextAsync(HttpRequestMessage request, CancellationToken cancellationToken)
		=> SendCoreAsync(request, body => body, cancellationToken);

	/// <summary>
	/// A call whose answer body is not used. On success the result carries <c>true</c>.
	/// </summary>
	public Task<HostingResult<bool>> SendActionAsync(HttpRequestMessage request, CancellationToken cancellationToken)
		=> SendCoreAsync(request, _ => true, cancellationToken);

	private async Task<HostingResult<T>> SendCoreAsync<T>(
		    HttpRequestMessage request,
		    Func<string, T> mapBody,
		    CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(request);

		// Every request carries the product token Graft/1 as its User-Agent.
		request.Headers.UserAgent.Add(new ProductInfoHeaderValue("Graft", "1"));

		var started = Stopwatch.GetTimestamp();
		var target = request.RequestUri!;
		// Only host and path are logged, so query strings stay out of the log.
		LogRequest(request.Method.Method, target.Host, target.AbsolutePath);

		HttpResponseMessage response;
		// Only transport failures and the client timeout become results; cancellation through the
		// caller's token is not caught and reaches the caller as an exception.
		try
		{
			// ResponseContentRead buffers the whole body before returning, so the client's timeout
			// also covers the body transfer.
			response = await _http.SendAsync(
				request, HttpCompletionOption.ResponseContentRead, cancellationToken).ConfigureAwait(false);
		}
		catch (HttpRequestException exception)
		{
			LogNetworkFailed(target.Host, exception.GetType().Name);
			return HostingResult.Fail<T>(
				HostingFailureKind.Network,
				Texts.Format("Hosting.DeviceFlowClient.14", target.Host));
		}
		catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
		{
			// The per-operation timeout of the HttpClient fired — not a user cancellation.
			LogNetworkFailed(target.Host, "Timeout");
			return HostingResult.Fail<T>(
				HostingFailureKind.Network,
				Texts.Format("Hosting.DeviceFlowClient.15", target.Host));
		}

		// The response is disposed on every path below, including failed mapping.
		using (response)
		{
			// Measured after the buffered send, so it includes the body transfer but not decoding
			// or mapping.
			var elapsedMs = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
			LogResponse((int)response.StatusCode, elapsedMs);

			// Read before the status check because MapError also needs the body to extract the
			// server message.
			var body = await response.Content
				.ReadAsStringAsync(cancellationToken)
				.ConfigureAwait(false);

			if (!response.IsSuccessStatusCode)
			{
				var failure = MapError(response, body);
				LogFailed(failure.Kind, failure.StatusCode);
				return HostingResult.Fail<T>(failure);
			}

			// Only these four exception types count as a bad response shape; any other exception
			// from mapBody propagates to the caller.
			try
			{
				return HostingResult.Ok(mapBody(body));
			}
			catch (Exception exception) when (
				exception is JsonException or KeyNotFoundException
					or InvalidOperationException or FormatException)
			{
				LogInvalidResponse(target.Host, exception.GetType().Name);
				return HostingResult.Fail<T>(
					HostingFailureKind.InvalidResponse,
					Texts.Get("Hosting.HostingHttpClient.20"));
			}
		}
	}

	/// <summary>
	/// Central status/body lint mapping. 401 is never tied to a concrete host provider — each host service
	/// adapts it to its own provider error message.
	/// </summary>
	internal static HostingFailure MapError(HttpResponseMessage response, string body)
	{
		var status = (int)response.StatusCode;
		var message = ReadServerMessage(body);
		// Only Forbidden and generic Http failures append this detail; the Unauthorized,
		// RateLimited and NotFound messages leave the server text out.
		var detail = message is null ? string.Empty : ": " + message;

		if (response.StatusCode == HttpStatusCode.Unauthorized)
		{
			return new HostingFailure(
				HostingFailureKind.Unauthorized,
				Texts.Get("Hosting.HostingHttpClient.21"),
				status);
		}

		// GitHub answers a rate limit with 429 or with 403 plus an exhausted-quota marker.
		if (response.StatusCode == HttpStatusCode.TooManyRequests
			|| (response.StatusCode == HttpStatusCode.Forbidden && IsRateLimited(response)))
		{
			var retryAfter = RetryAfter(response);
			// The delay is rounded up to whole seconds, so 12.3 s is shown as 13; when no delay
			// can be derived the suffix is empty and the failure's retry value stays null.
			var window = retryAfter is { } delay
				? Texts.Format(
					"Hosting.HostingHttpClient.22",
					Math.Ceiling(delay.TotalSeconds).ToString(CultureInfo.InvariantCulture))
				: string.Empty;
			return new HostingFailure(
				HostingFailureKind.RateLimited,
				Texts.Get("Hosting.HostingHttpClient.23") + window,
				status,
				retryAfter);
		}

		// Reached only for a 403 without rate-limit markers, because the branch above takes those.
		if (response.StatusCode == HttpStatusCode.Forbidden)
		{
			return new HostingFailure(
				HostingFailureKind.Forbidden,
				Texts.Get("Hosting.HostingHttpClient.24") + detail,
				status);
		}

		if (response.StatusCode == HttpStatusCode.NotFound)
		{
			return new HostingFailure(
				HostingFailureKind.NotFound,
				Texts.Get("Hosting.HostingHttpClient.25"),
				status);
		}

		// Any other non-success code, such as 500 or 422, becomes a generic Http failure that
		// names the status.
		return new HostingFailure(
			HostingFailureKind.Http,
			Texts.Format("Hosting.HostingHttpClient.26", status) + detail,
			status);
	}

	/// <summary>
	/// On a 403, any Retry-After header counts as a rate limit; otherwise it counts only when the
	/// first X-RateLimit-Remaining value is exactly the string 0.
	/// </summary>
	private static bool IsRateLimited(HttpResponseMessage response)
	{
		if (response.Headers.RetryAfter is not null)
		{
			return true;
		}

		return response.Headers.TryGetValues("X-RateLimit-Remaining", out var remaining)
			&& remaining.FirstOrDefault() == "0";
	}

	/// <summary>
	/// Precedence is a Retry-After delta, then a Retry-After date, then X-RateLimit-Reset; instants
	/// already past clamp to zero rather than a negative delay.
	/// </summary>
	private static TimeSpan? RetryAfter(HttpResponseMessage response)
	{
		var header = response.Headers.RetryAfter;

		if (header?.Delta is { } delta)
		{
			return delta;
		}

		if (header?.Date is { } moment)
		{
			var until = moment - DateTimeOffset.UtcNow;
			return until > TimeSpan.Zero ? until : TimeSpan.Zero;
		}

		// GitHub reports the exact reset instant (unix seconds) alongside its rate-limit answers.
		if (response.Headers.TryGetValues("X-RateLimit-Reset", out var reset)
			&& long.TryParse(
				reset.FirstOrDefault(),
				NumberStyles.None,
				CultureInfo.InvariantCulture,
				out var unixSeconds))
		{
			// NumberStyles.None accepts digits only, so a signed or padded header falls through to
			// null; a reset 90 seconds ahead yields 90 s.
			var until = DateTimeOffset.FromUnixTimeSeconds(unixSeconds) - DateTimeOffset.UtcNow;
			return until > TimeSpan.Zero ? until : TimeSpan.Zero;
		}

		return null;
	}

	private static string? ReadServerMessage(string body)
	{
		// Tries the key message, then the keys error and message; a non-JSON body, such as an HTML
		// error page, yields null through the JsonException catch.
		try
		{
			using var document = JsonDocument.Parse(body);
			var message = JsonValues.String(document.RootElement, "message")
				?? JsonValues.String(document.RootElement, "error", "message");

			if (message is null)
			{
				return null;
			}

			return message.Length <= MaxServerMessageLength
				? message
				: message[..MaxServerMessageLength] + "…";
		}
		catch (JsonException)
		{
			return null;
		}
	}

	/// <summary>
	/// Together with the next method, this forms a Debug-level trace pair: each request logs
	/// method, host and path, and each answer logs its status and whole milliseconds.
	/// </summary>
	[LoggerMessage(EventId = 10100, EventName = "Hosting.Request", Level = LogLevel.Debug,
		Message = "{Method} {Host}{Path}")]
	private partial void LogRequest(string method, string host, string path);

	[LoggerMessage(EventId = 10101, EventName = "Hosting.Response", Level = LogLevel.Debug,
		Message = "Answer {StatusCode} in {ElapsedMs:F0} ms")]
	private partial void LogResponse(int statusCode, double elapsedMs);

	[LoggerMessage(EventId = 10102, EventName = "Hosting.RequestFailed", Level = LogLevel.Information,
		Message = "Request failed: {Kind} (status {StatusCode})")]
	private partial void LogFailed(HostingFailureKind kind, int? statusCode);

	[LoggerMessage(EventId = 10103, EventName = "Hosting.NetworkFailed", Level = LogLevel.Warning,
		Message = "Server {Host} unreachable: {Reason}")]
	private partial void LogNetworkFailed(string host, string reason);

	[LoggerMessage(EventId = 10104, EventName = "Hosting.InvalidResponse", Level = LogLevel.Warning,
		Message = "Unexpected response shape from {Host}: {Reason}")]
	private partial void LogInvalidResponse(string host, string reason);
}
