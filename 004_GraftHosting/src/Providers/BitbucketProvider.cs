/*
 * Implements the hosting provider contract against the Bitbucket Cloud REST API. Each public
 * operation validates its arguments and turns the repository reference into an escaped owner/name
 * path. It builds an authenticated request through CreateRequest and hands it to the shared
 * HostingHttpClient, together with a lambda that maps the JSON response into provider-neutral
 * models. Repository references whose owner contains a slash are rejected before any request, with
 * an InvalidInput result. Pull request and pipeline JSON go through the MapPullRequest,
 * MapPipeline and MapState helpers, so list and single-item calls produce the same shapes.
 */
namespace Graft.Hosting.Providers;

using System.Globalization;
using System.Text;
using System.Text.Json;
using Graft.Core.Text;
using Graft.Hosting.Accounts;
using Graft.Hosting.Remotes;

/// <summary>
/// Holds no mutable state beyond the injected client; the token is passed to every call rather than
/// kept in a field.
/// </summary>
public sealed class BitbucketProvider : IHostingProvider
{
	/// <summary>
	/// Every request URL is this root plus a path that starts with '/', concatenated in
	/// CreateRequest.
	/// </summary>
	internal const string ApiRoot = "https://api.bitbucket.org/2.0";
	private readonly HostingHttpClient _client;

	/// <summary>
	/// serverUrl is only stored and exposed through ServerUrl; requests are built from ApiRoot
	/// regardless of its value.
	/// </summary>
	internal BitbucketProvider(string serverUrl, HostingHttpClient client)
	{
		ServerUrl = serverUrl;
		_client = client;
	}

	public HostingProviderKind Kind => HostingProviderKind.Bitbucket;
	public string ServerUrl { get; }

	public Task<HostingResult<HostingUser>> GetCurrentUserAsync(string token, CancellationToken cancellationToken)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(token);
		// The username falls back through nickname, username, the part of a Basic token before ':'
		// and then account_id. If every one yields null, the mapper throws KeyNotFoundException.
		// For a token "name:key" with no nickname or username in the response, the username
		// becomes "name".
		return _client.SendAsync(CreateRequest(HttpMethod.Get, "/user", token), user =>
		{
			var username = JsonValues.String(user, "nickname") ?? JsonValues.String(user, "username")
				?? UserOfBasicToken(token) ?? JsonValues.String(user, "account_id")
				?? throw new KeyNotFoundException("nickname");
			// display_name is used only when non-empty; otherwise the username doubles as the
			// display name.
			return new HostingUser(username, JsonValues.String(user, "display_name") is { Length: > 0 } name ? name : username);
		}, cancellationToken);
	}

	public Task<HostingResult<IReadOnlyList<PullRequestInfo>>> ListPullRequestsAsync(string token, RemoteRepositoryRef repository, CancellationToken cancellationToken)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(token);
		var repoPath = RepoPath(repository);
		// Only open pull requests are requested, and only the first page of at most 50; no further
		// pages are fetched.
		return repoPath is null
			? Task.FromResult(InvalidRepository<IReadOnlyList<PullRequestInfo>>())
			: _client.SendAsync(CreateRequest(HttpMethod.Get, $"/repositories/{repoPath}/pullrequests?state=OPEN&pagelen=50", token),
				root => (IReadOnlyList<PullRequestInfo>)[.. JsonValues.Array(root, "values").Select(MapPullRequest)], cancellationToken);
	}

	public Task<HostingResult<PullRequestInfo>> GetPullRequestAsync(string token, RemoteRepositoryRef repository, long number, CancellationToken cancellationToken)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(token);
		var repoPath = RepoPath(repository);
		return repoPath is null
			? Task.FromResult(InvalidRepository<PullRequestInfo>())
			: _client.SendAsync(CreateRequest(HttpMethod.Get, $"/repositories/{repoPath}/pullrequests/{number}", token), MapPullRequest, cancellationToken);
	}

	public Task<HostingResult<PullRequestInfo>> CreatePullRequestAsync(string token, RemoteRepositoryRef repository, CreatePullRequestRequest request, CancellationToken cancellationToken)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(token);
		ArgumentNullException.ThrowIfNull(request);
		var repoPath = RepoPath(repository);
		if (repoPath is null)
			return Task.FromResult(InvalidRepository<PullRequestInfo>());

		var message = CreateRequest(HttpMethod.Post, $"/repositories/{repoPath}/pullrequests", token);
		// Head becomes the source branch and Base the destination; the body is serialized through
		// the source-generated JSON context so property names follow that context's metadata.
		message.Content = HostingJsonContext.Body(
			new HostingRequestBodies.BitbucketPull(
				request.Title, request.Body,
				new HostingRequestBodies.BitbucketEnd(new HostingRequestBodies.BitbucketBranch(request.Head)),
				new HostingRequestBodies.BitbucketEnd(new HostingRequestBodies.BitbucketBranch(request.Base)),
				request.Draft),
			HostingJsonContext.Default.BitbucketPull);
		return _client.SendAsync(message, MapPullRequest, cancellationToken);
	}

	public Task<HostingResult<IReadOnlyList<PipelineRunInfo>>> ListPipelineRunsAsync(string token, RemoteRepositoryRef repository, string? branch, string? commitSha, CancellationToken cancellationToken)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(token);
		var repoPath = RepoPath(repository);
		if (repoPath is null)
			return Task.FromResult(InvalidRepository<IReadOnlyList<PipelineRunInfo>>());
		// Optional filters are collected as query-language clauses and joined with AND, so an
		// empty branch or commit simply adds no clause.
		var query = new List<string>();
		if (!string.IsNullOrEmpty(branch))
			query.Add($"target.ref_name=\"{Quote(branch)}\"");
		if (!string.IsNullOrEmpty(commitSha))
			query.Add($"target.commit.hash=\"{Quote(commitSha)}\"");
		// Newest runs come first, capped at 30. For branch "main" and no commit, q is the escaped
		// form of target.ref_name="main"; with neither filter the q parameter is omitted entirely.
		var q = "sort=-created_on&pagelen=30" + (query.Count == 0 ? string.Empty : "&q=" + Uri.EscapeDataString(string.Join(" AND ", query)));
		return _client.SendAsync(CreateRequest(HttpMethod.Get, $"/repositories/{repoPath}/pipelines/?{q}", token),
			root => (IReadOnlyList<PipelineRunInfo>)[.. JsonValues.Array(root, "values").Select(run => MapPipeline(run, repoPath))], cancellationToken);
	}

	public async Task<HostingResult<ChecksSummary>> GetChecksAsync(string token, RemoteRepositoryRef repository, PullRequestInfo pullRequest, CancellationToken cancellationToken)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(token);
		ArgumentNullException.ThrowIfNull(pullRequest);
		var repoPath = RepoPath(repository);
		if (repoPath is null)
			return InvalidRepository<ChecksSummary>();

		var headSha = pullRequest.HeadSha;
		// Without a head commit there is nothing to look up, so an empty summary is returned as
		// success and no request is made.
		if (headSha is null)
			return HostingResult.Ok(ChecksSummary.None);

		// Each commit status state is mapped to a PipelineStatus, and any state not listed becomes
		// Unknown before ChecksSummary.From combines them. Only the first 100 statuses are read.
		return await _client.SendAsync(
			CreateRequest(HttpMethod.Get, $"/repositories/{repoPath}/commit/{Uri.EscapeDataString(headSha)}/statuses?pagelen=100", token),
			root => ChecksSummary.From(JsonValues.Array(root, "values").Select(status => JsonValues.String(status, "state") switch
			{
				"SUCCESSFUL" => PipelineStatus.Success,
				"FAILED" => PipelineStatus.Failed,
				"STOPPED" => PipelineStatus.Canceled,
				"INPROGRESS" => PipelineStatus.Running,
				_ => PipelineStatus.Unknown
			})), cancellationToken).ConfigureAwait(false);
	}

	public Task<HostingResult<PullRequestReviews>> GetReviewsAsync(string token, RemoteRepositoryRef repository, long number, CancellationToken cancellationToken)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(token);
		var repoPath = RepoPath(repository);
		return repoPath is null
			? Task.FromResult(InvalidRepository<PullRequestReviews>())
			: _client.SendAsync(CreateRequest(HttpMethod.Get, $"/repositories/{repoPath}/pullrequests/{number}", token), pull =>
			{
				var participants = JsonValues.Array(pull, "participants").ToArray();
				return new PullRequestReviews(
					participants.Count(p => JsonValues.Bool(p, "approved")),
					participants.Any(p => JsonValues.String(p, "state") == "changes_requested"));
			}, cancellationToken);
	}

	public Task<HostingResult<string?>> GetAuthorAvatarUrlAsync(string token, RemoteRepositoryRef repository, string commitSha, string? authorEmail, CancellationToken cancellationToken)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(token);
		ArgumentException.ThrowIfNullOrWhiteSpace(commitSha);
		var repoPath = RepoPath(repository);
		return repoPath is null
			? Task.FromResult(InvalidRepository<string?>())
			: _client.SendAsync<string?>(CreateRequest(HttpMethod.Get, $"/repositories/{repoPath}/commit/{Uri.EscapeDataString(commitSha)}", token),
				commit => JsonValues.String(commit, "author", "user", "links", "avatar", "href") is { Length: > 0 } href ? href : null, cancellationToken);
	}

	public Task<HostingResult<IReadOnlyList<HostedRepository>>> ListRepositoriesAsync(string token, CancellationToken cancellationToken)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(token);
		// Lists repositories the user is a member of, most recently updated first, single page of
		// 100.
		return _client.SendAsync(CreateRequest(HttpMethod.Get,
			"/repositories?role=member&pagelen=100&sort=-updated_on", token),
			root => (IReadOnlyList<HostedRepository>)[.. JsonValues.Array(root, "values")
				.Select(r => new HostedRepository(
					JsonValues.String(r, "full_name") ?? string.Empty,
					JsonValues.Array(r, "links", "clone")
						.Where(l => JsonValues.String(l, "name") == "https")
						.Select(l => JsonValues.String(l, "href")).FirstOrDefault() ?? string.Empty,
					JsonValues.String(r, "description"),
					JsonValues.Bool(r, "is_private"),
					JsonValues.Date(r, "updated_on")))
				.Where(r => r.CloneUrl.Length > 0)], cancellationToken);
	}

	public Task<HostingResult<IReadOnlyList<PullRequestComment>>> ListCommentsAsync(string token, RemoteRepositoryRef repository, long number, CancellationToken cancellationToken)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(token);
		var repoPath = RepoPath(repository);
		return repoPath is null
			? Task.FromResult(InvalidRepository<IReadOnlyList<PullRequestComment>>())
			: _client.SendAsync(CreateRequest(HttpMethod.Get, $"/repositories/{repoPath}/pullrequests/{number}/comments?pagelen=100", token),
				root => (IReadOnlyList<PullRequestComment>)JsonValues.Array(root, "values")
					.Where(c => !JsonValues.Bool(c, "deleted"))
					.Select(c => new PullRequestComment(
						JsonValues.String(c, "user", "nickname") ?? JsonValues.String(c, "user", "display_name"),
						JsonValues.String(c, "content", "raw") ?? string.Empty,
						JsonValues.Date(c, "created_on"),
						JsonValues.String(c, "inline", "path"),
						JsonValues.Number(c, "inline", "to") is { } line ? (int)line : null))
					.OrderBy(c => c.Created ?? DateTimeOffset.MaxValue)
					.ToArray(), cancellationToken);
	}

	public Task<HostingResult<PullRequestComment>> AddCommentAsync(string token, RemoteRepositoryRef repository, long number, string body, CancellationToken cancellationToken)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(token);
		ArgumentException.ThrowIfNullOrWhiteSpace(body);
		var repoPath = RepoPath(repository);
		if (repoPath is null)
			return Task.FromResult(InvalidRepository<PullRequestComment>());
		var message = CreateRequest(HttpMethod.Post, $"/repositories/{repoPath}/pullrequests/{number}/comments", token);
		message.Content = HostingJsonContext.Body(new HostingRequestBodies.BitbucketComment(new HostingRequestBodies.BitbucketContent(body)), HostingJsonContext.Default.BitbucketComment);
		// The returned comment falls back to the sent body if the response lacks content.raw; path
		// and line stay null because the posted body carries no inline position.
		return _client.SendAsync(message, c => new PullRequestComment(
			JsonValues.String(c, "user", "nickname") ?? JsonValues.String(c, "user", "display_name"),
			JsonValues.String(c, "content", "raw") ?? body,
			JsonValues.Date(c, "created_on"),
			null, null), cancellationToken);
	}

	public Task<HostingResult<IReadOnlyList<PullRequestFile>>> ListFilesAsync(string token, RemoteRepositoryRef repository, long number, CancellationToken cancellationToken)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(token);
		var repoPath = RepoPath(repository);
		return repoPath is null
			? Task.FromResult(InvalidRepository<IReadOnlyList<PullRequestFile>>())
			: _client.SendAsync(CreateRequest(HttpMethod.Get, $"/repositories/{repoPath}/pullrequests/{number}/diffstat?pagelen=100", token),
				root => (IReadOnlyList<PullRequestFile>)[.. JsonValues.Array(root, "values").Select(file =>
				{
					// Diffstat statuses other than added, removed and renamed are all treated as
					// Modified.
					var status = JsonValues.String(file, "status") switch
					{
						"added" => PullRequestFileChange.Added,
						"removed" => PullRequestFileChange.Removed,
						"renamed" => PullRequestFileChange.Renamed,
						_ => PullRequestFileChange.Modified
					};
					// The new path is preferred, and the old path is the fallback for entries that
					// have no new path. The previous path is kept only for renames.
					var path = JsonValues.String(file, "new", "path") ?? JsonValues.String(file, "old", "path") ?? throw new KeyNotFoundException("path");
					var previous = status == PullRequestFileChange.Renamed ? JsonValues.String(file, "old", "path") : null;
					return new PullRequestFile(path, previous, status, JsonValues.Number(file, "lines_added") is { } additions ? (int)additions : null,
						JsonValues.Number(file, "lines_removed") is { } deletions ? (int)deletions : null, null);
				})], cancellationToken);
	}

	public Task<HostingResult<IReadOnlyList<PipelineJob>>> ListJobsAsync(string token, RemoteRepositoryRef repository, PipelineRunInfo run, CancellationToken cancellationToken)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(token);
		ArgumentNullException.ThrowIfNull(run);
		var repoPath = RepoPath(repository);
		return repoPath is null
			? Task.FromResult(InvalidRepository<IReadOnlyList<PipelineJob>>())
			: _client.SendAsync(CreateRequest(HttpMethod.Get, $"/repositories/{repoPath}/pipelines/{Uri.EscapeDataString(run.Id)}/steps/?pagelen=100", token),
				root => (IReadOnlyList<PipelineJob>)[.. JsonValues.Array(root, "values").Select(step => new PipelineJob(
					JsonValues.String(step, "uuid") ?? throw new KeyNotFoundException("uuid"),
					JsonValues.String(step, "name") ?? "Step", null,
					MapState(JsonValues.String(step, "state", "name"), JsonValues.String(step, "state", "result", "name")),
					JsonValues.Number(step, "duration_in_seconds") is { } seconds ? TimeSpan.FromSeconds(seconds) : null,
					run.Url))], cancellationToken);
	}

	public Task<HostingResult<string>> GetJobLogAsync(string token, RemoteRepositoryRef repository, PipelineRunInfo run, PipelineJob job, CancellationToken cancellationToken)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(token);
		ArgumentNullException.ThrowIfNull(run);
		ArgumentNullException.ThrowIfNull(job);
		var repoPath = RepoPath(repository);
		if (repoPath is null)
			return Task.FromResult(InvalidRepository<string>());
		var message = CreateRequest(HttpMethod.Get, $"/repositories/{repoPath}/pipelines/{Uri.EscapeDataString(run.Id)}/steps/{Uri.EscapeDataString(job.Id)}/log", token);
		message.Headers.Accept.Clear();
		message.Headers.Accept.ParseAdd("*/*");
		return _client.SendTextAsync(message, cancellationToken);
	}

	public Task<HostingResult<bool>> RerunAsync(string token, RemoteRepositoryRef repository, PipelineRunInfo run, bool failedOnly, CancellationToken cancellationToken)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(token);
		ArgumentNullException.ThrowIfNull(run);
		var repoPath = RepoPath(repository);
		if (repoPath is null)
			return Task.FromResult(InvalidRepository<bool>());

		// Rerunning only failed steps is reported as NotSupported without any request.
		if (failedOnly)
			return Task.FromResult(HostingResult.Fail<bool>(HostingFailureKind.NotSupported, Texts.Get("Hosting.BitbucketProvider.16")));
		// The rerun needs the run's branch name, because the new pipeline is targeted at that
		// branch by name rather than at the original run or commit.
		if (run.Branch is not { Length: > 0 } branchName)
			return Task.FromResult(HostingResult.Fail<bool>(HostingFailureKind.NotSupported, Texts.Get("Hosting.BitbucketProvider.17")));

		var message = CreateRequest(HttpMethod.Post, $"/repositories/{repoPath}/pipelines/", token);
		message.Content = HostingJsonContext.Body(
			new HostingRequestBodies.BitbucketPipelineRun(
				new HostingRequestBodies.BitbucketPipelineTarget(
					"pipeline_ref_target",
					"branch",
					branchName)),
			HostingJsonContext.Default.BitbucketPipelineRun);
		return _client.SendActionAsync(message, cancellationToken);
	}

	public Task<HostingResult<bool>> CancelAsync(string token, RemoteRepositoryRef repository, PipelineRunInfo run, CancellationToken cancellationToken)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(token);
		ArgumentNullException.ThrowIfNull(run);
		var repoPath = RepoPath(repository);
		return repoPath is null
			? Task.FromResult(InvalidRepository<bool>())
			: _client.SendActionAsync(CreateRequest(HttpMethod.Post, $"/repositories/{repoPath}/pipelines/{Uri.EscapeDataString(run.Id)}/stopPipeline", token), cancellationToken);
	}

	public Task<HostingResult<bool>> MergePullRequestAsync(string token, RemoteRepositoryRef repository, long number, CancellationToken cancellationToken)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(token);
		var repoPath = RepoPath(repository);
		return repoPath is null
			? Task.FromResult(InvalidRepository<bool>())
			: _client.SendActionAsync(CreateRequest(HttpMethod.Post, string.Create(CultureInfo.InvariantCulture, $"/repositories/{repoPath}/pullrequests/{number}/merge"), token), cancellationToken);
	}

	/// <summary>
	/// Builds a request with Bitbucket's token shapes: an Atlassian API token must be
	/// sent as <c>Basic &lt;email:token&gt;</c>; everything else as a Bearer access token.
	/// </summary>
	internal static HttpRequestMessage CreateRequest(HttpMethod method, string path, string token)
	{
		// Any token containing ':' is treated as an email:token pair and sent as Basic, encoded
		// UTF-8 then base64; tokens without ':' go out as Bearer unchanged.
		var message = new HttpRequestMessage(method, ApiRoot + path)
		{
			Headers = { Authorization = token.Contains(':', StringComparison.Ordinal)
				? new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(token)))
				: new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token) }
		};
		// JSON is the default Accept type; callers that expect another format must clear it first,
		// as GetJobLogAsync does.
		message.Headers.Accept.ParseAdd("application/json");
		return message;
	}

	private static string? RepoPath(RemoteRepositoryRef repository)
	{
		ArgumentNullException.ThrowIfNull(repository);
		// An owner containing '/' cannot form a two-segment workspace/repository path, so null is
		// returned and callers answer with InvalidRepository. Both segments are escaped, so the
		// '/' between them is the only unescaped separator.
		return repository.Owner.Contains('/', StringComparison.Ordinal)
			? null
			: Uri.EscapeDataString(repository.Owner) + "/" + Uri.EscapeDataString(repository.Name);
	}

	private static HostingResult<T> InvalidRepository<T>()
		=> HostingResult.Fail<T>(HostingFailureKind.InvalidInput, Texts.Get("Hosting.BitbucketProvider.18"));

	/// <summary>
	/// Backslashes are doubled before quotes are escaped; the reverse order would double the
	/// backslash added for each quote. For example, a"b becomes a\"b.
	/// </summary>
	private static string Quote(string value) => value.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal);

	private static string? UserOfBasicToken(string token)
	{
		var separator = token.IndexOf(':', StringComparison.Ordinal);
		// Returns the text before the first ':' only when it is non-empty; a token starting with
		// ':' yields null.
		return separator > 0 ? token[..separator] : null;
	}

	private static PullRequestInfo MapPullRequest(JsonElement pull)
	{
		// Any state other than OPEN or MERGED, for example DECLINED, is reported as Closed.
		var state = JsonValues.String(pull, "state") switch
		{
			"OPEN" => PullRequestState.Open,
			"MERGED" => PullRequestState.Merged,
			_ => PullRequestState.Closed
		};
		// id and both branch names are required, and their absence throws KeyNotFoundException
		// inside the mapper. The source commit hash becomes the head SHA that GetChecksAsync uses,
		// and an empty description is normalized to null.
		var number = JsonValues.Number(pull, "id") ?? throw new KeyNotFoundException("id");
		return new PullRequestInfo(
			number,
			JsonValues.String(pull, "title") ?? string.Empty,
			state,
			JsonValues.Bool(pull, "draft"),
			JsonValues.String(pull, "author", "nickname") ?? JsonValues.String(pull, "author", "display_name"),
			JsonValues.String(pull, "source", "branch", "name") ?? throw new KeyNotFoundException("source.branch.name"),
			JsonValues.String(pull, "destination", "branch", "name") ?? throw new KeyNotFoundException("destination.branch.name"),
			JsonValues.String(pull, "links", "html", "href"),
			JsonValues.Date(pull, "updated_on"),
			JsonValues.String(pull, "source", "commit", "hash"),
			JsonValues.Number(pull, "comment_count") is { } comments ? (int)comments : null,
			JsonValues.String(pull, "description") is { Length: > 0 } description ? description : null);
	}

	/// <summary>
	/// The result name is consulted only when the state is COMPLETED; any unlisted state or result
	/// maps to Unknown.
	/// </summary>
	private static PipelineStatus MapState(string? state, string? result)
		=> state switch
		{
			"PENDING" => PipelineStatus.Pending,
			"IN_PROGRESS" or "RUNNING" => PipelineStatus.Running,
			"COMPLETED" => result switch
			{
				"SUCCESSFUL" => PipelineStatus.Success,
				"FAILED" or "ERROR" or "EXPIRED" => PipelineStatus.Failed,
				"STOPPED" => PipelineStatus.Canceled,
				"NOT_RUN" => PipelineStatus.Skipped,
				_ => PipelineStatus.Unknown
			},
			_ => PipelineStatus.Unknown
		};

	private static PipelineRunInfo MapPipeline(JsonElement run, string workspaceAndRepo)
	{
		var status = MapState(JsonValues.String(run, "state", "name"), JsonValues.String(run, "state", "result", "name"));
		// The build number is formatted with the invariant culture because it appears in the title
		// and URL.
		var buildNumber = JsonValues.Number(run, "build_number")?.ToString(CultureInfo.InvariantCulture);
		// The uuid is preferred as the run id, which ListJobsAsync, GetJobLogAsync and CancelAsync
		// escape into URLs; the build number is the fallback, and a run with neither throws. The
		// web URL is built only when a build number exists: with build 42 the path ends in
		// /pipelines/results/42 under the already escaped workspace/repository path.
		var id = JsonValues.String(run, "uuid") ?? buildNumber ?? throw new KeyNotFoundException("uuid");
		return new PipelineRunInfo(
			id,
			buildNumber is null ? "Pipeline" : "Pipeline #" + buildNumber,
			status,
			JsonValues.String(run, "target", "ref_name"),
			JsonValues.String(run, "target", "commit", "hash"),
			buildNumber is null ? null : "https://bitbucket.org/" + workspaceAndRepo + "/pipelines/results/" + buildNumber,
			JsonValues.Date(run, "created_on"),
			JsonValues.Number(run, "duration_in_seconds") is { } seconds ? TimeSpan.FromSeconds(seconds) : null);
	}
}
