/*
 * Adapts GitHub's REST API to the hosting-provider interface. Each public API method checks its
 * token and arguments, builds an authenticated request through CreateRequest and hands it to the
 * shared HostingHttpClient. Most calls also pass a delegate that turns the JSON response into a
 * domain record. Repository-scoped calls first run the owner and name through RepoPath, and when
 * that yields null they return an InvalidInput failure without touching the network. The static
 * mappers turn GitHub's field names and status strings into one set of record shapes used by
 * several endpoints. GetChecksAsync and ListCommentsAsync chain two requests and stop at the first
 * failure.
 */
using Graft.Hosting.Accounts;
using Graft.Hosting.Remotes;
using Graft.Core.Text;
using System.Net.Http.Headers;
using System.Text.Json;

namespace Graft.Hosting.Providers;

public sealed class GitHubProvider : IHostingProvider
{
    /// <summary>
    /// Every request leaves through SendAsync, SendTextAsync or SendActionAsync on this client, and
    /// those calls produce the HostingResult values returned here.
    /// </summary>
    private readonly HostingHttpClient _client;

    /// <summary>
    /// No validation happens here; ApiRoot parses serverUrl with new Uri on every access, so a
    /// malformed or relative URL throws when the first request is built, not at construction.
    /// </summary>
    internal GitHubProvider(string serverUrl, HostingHttpClient client)
    {
        ServerUrl = serverUrl;
        _client = client;
    }

    public HostingProviderKind Kind => HostingProviderKind.GitHub;
    /// <summary>
    /// Only the host part of this value decides the API root: for github.com the scheme, port and
    /// path are ignored, while for any other host the whole string, unchanged, becomes the prefix
    /// for /api/v3.
    /// </summary>
    public string ServerUrl { get; }

    // GitHub.com's REST root or a GitHub Enterprise Server one (`/api/v3`).
    internal string ApiRoot =>
        new Uri(ServerUrl).Host.Equals("github.com", StringComparison.OrdinalIgnoreCase)
            ? "https://api.github.com"
            : ServerUrl + "/api/v3";

    public Task<HostingResult<HostingUser>> GetCurrentUserAsync(string token, CancellationToken cancellationToken)
    {
        // The token is checked before any request is built, so a blank token throws
        // ArgumentException instead of producing an unauthenticated call.
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        return _client.SendAsync(CreateRequest(HttpMethod.Get, "/user", token), user =>
        {
            // A response without login makes the mapper throw KeyNotFoundException; a missing or
            // empty name falls back to the login, so login "abc" with no name yields ("abc",
            // "abc").
            var login = JsonValues.String(user, "login") ?? throw new KeyNotFoundException("login");
            var name = JsonValues.String(user, "name");
            return new HostingUser(login, name is { Length: > 0 } ? name : login);
        }, cancellationToken);
    }

    public Task<HostingResult<string?>> GetAuthorAvatarUrlAsync(
        string token,
        RemoteRepositoryRef repository,
        string commitSha,
        string authorEmail,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        ArgumentException.ThrowIfNullOrWhiteSpace(commitSha);

        var repoPath = RepoPath(repository);
        if (repoPath is null)
        {
            return Task.FromResult(InvalidRepository<string?>());
        }

        // The SHA comes from the caller and is placed in the path, so it is escaped; the avatar is
        // read from the commit's author object.
        return _client.SendAsync(
            CreateRequest(
                HttpMethod.Get,
                $"/repos/{repoPath}/commits/{Uri.EscapeDataString(commitSha)}",
                token),
            commit =>
            {
                // An absent or empty avatar_url gives an Ok result holding null rather than a
                // failure.
                var avatar = JsonValues.String(commit, "author", "avatar_url");
                return avatar is { Length: > 0 } ? avatar : null;
            },
            cancellationToken);
    }

    public Task<HostingResult<IReadOnlyList<HostedRepository>>> ListRepositoriesAsync(
        string token,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        // Only one page is requested, up to 100 repositories sorted by update time; further pages
        // are not followed.
        var request = CreateRequest(HttpMethod.Get, "/user/repos?per_page=100&sort=updated", token);
        // Entries without a clone_url are dropped after mapping, so a full page can yield fewer
        // than 100 items; a missing full_name becomes an empty string.
        return _client.SendAsync<IReadOnlyList<HostedRepository>>(request, list =>
            list.EnumerateArray()
                .Select(r => new HostedRepository(
                    JsonValues.String(r, "full_name") ?? string.Empty,
                    JsonValues.String(r, "clone_url") ?? string.Empty,
                    JsonValues.String(r, "description"),
                    JsonValues.Bool(r, "private"),
                    JsonValues.Date(r, "updated_at")))
                .Where(r => r.CloneUrl.Length > 0)
                .ToArray(),
            cancellationToken);
    }

    public Task<HostingResult<IReadOnlyList<PullRequestInfo>>> ListPullRequestsAsync(
        string token,
        RemoteRepositoryRef repository,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        var repoPath = RepoPath(repository);
        if (repoPath is null)
        {
            return Task.FromResult(InvalidRepository<IReadOnlyList<PullRequestInfo>>());
        }

        // Only open pull requests are listed, at most 50 from a single page, each shaped by
        // MapPullRequest.
        var request = CreateRequest(HttpMethod.Get, $"/repos/{repoPath}/pulls?state=open&per_page=50", token);
        return _client.SendAsync<IReadOnlyList<PullRequestInfo>>(
            request,
            list => list.EnumerateArray().Select(MapPullRequest).ToArray(),
            cancellationToken);
    }

    public Task<HostingResult<PullRequestInfo>> GetPullRequestAsync(
        string token,
        RemoteRepositoryRef repository,
        long number,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        var repoPath = RepoPath(repository);
        if (repoPath is null)
        {
            return Task.FromResult(InvalidRepository<PullRequestInfo>());
        }

        // The number is a long, so it goes into the path without escaping.
        var request = CreateRequest(HttpMethod.Get, $"/repos/{repoPath}/pulls/{number}", token);
        return _client.SendAsync(request, MapPullRequest, cancellationToken);
    }

    public Task<HostingResult<PullRequestInfo>> CreatePullRequestAsync(
        string token,
        RemoteRepositoryRef repository,
        CreatePullRequestRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        ArgumentNullException.ThrowIfNull(request);
        var repoPath = RepoPath(repository);
        if (repoPath is null)
        {
            return Task.FromResult(InvalidRepository<PullRequestInfo>());
        }

        // The title, body, head, base and draft flag are copied into the request body and
        // serialized with the type info from HostingJsonContext.
        var message = CreateRequest(HttpMethod.Post, $"/repos/{repoPath}/pulls", token);
        message.Content = HostingJsonContext.Body(
            new HostingRequestBodies.GitHubPull(request.Title, request.Body, request.Head, request.Base, request.Draft),
            HostingJsonContext.Default.GitHubPull);
        return _client.SendAsync(message, MapPullRequest, cancellationToken);
    }

    public Task<HostingResult<IReadOnlyList<PipelineRunInfo>>> ListPipelineRunsAsync(
        string token,
        RemoteRepositoryRef repository,
        string? branch,
        string? commitSha,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        var repoPath = RepoPath(repository);
        if (repoPath is null)
        {
            return Task.FromResult(InvalidRepository<IReadOnlyList<PipelineRunInfo>>());
        }

        // Filters are appended only when non-empty; for example, branch "feat/x" and SHA "abc"
        // give per_page=30&branch=feat%2Fx&head_sha=abc, and with neither the first 30 runs the
        // API returns are listed.
        var query = "per_page=30";
        if (!string.IsNullOrEmpty(branch))
        {
            query += "&branch=" + Uri.EscapeDataString(branch);
        }

        if (!string.IsNullOrEmpty(commitSha))
        {
            query += "&head_sha=" + Uri.EscapeDataString(commitSha);
        }

        var request = CreateRequest(HttpMethod.Get, $"/repos/{repoPath}/actions/runs?{query}", token);
        // The response is an object, not an array, so runs are read from its workflow_runs member
        // and shaped by MapRun.
        return _client.SendAsync<IReadOnlyList<PipelineRunInfo>>(
            request,
            root => JsonValues.Array(root, "workflow_runs").Select(MapRun).ToArray(),
            cancellationToken);
    }

    public async Task<HostingResult<ChecksSummary>> GetChecksAsync(
        string token,
        RemoteRepositoryRef repository,
        PullRequestInfo pullRequest,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        ArgumentNullException.ThrowIfNull(pullRequest);
        var repoPath = RepoPath(repository);
        if (repoPath is null)
        {
            return InvalidRepository<ChecksSummary>();
        }

        // Fetch the pull-request detail when the head SHA is missing.
        var headSha = pullRequest.HeadSha;
        if (headSha is null)
        {
            var detail = await GetPullRequestAsync(token, repository, pullRequest.Number, cancellationToken)
                .ConfigureAwait(false);
            // A failed detail lookup is passed on with its original failure, re-wrapped in the
            // ChecksSummary result type.
            if (detail.Failure is { } failure)
            {
                return HostingResult.Fail<ChecksSummary>(failure);
            }

            // Value is taken as present because Failure was null.
            headSha = detail.Value!.HeadSha;
        }

        // The detail can also lack head.sha, and then the answer is ChecksSummary.None instead of
        // an error.
        if (headSha is null)
        {
            return HostingResult.Ok(ChecksSummary.None);
        }

        var request = CreateRequest(
            HttpMethod.Get,
            $"/repos/{repoPath}/commits/{Uri.EscapeDataString(headSha)}/check-runs?per_page=100",
            token);
        // Each check run's status and conclusion pass through MapStatus, and ChecksSummary.From
        // aggregates the statuses; only the first 100 check runs take part.
        return await _client.SendAsync(request, root => ChecksSummary.From(
            JsonValues.Array(root, "check_runs")
                .Select(run => MapStatus(
                    JsonValues.String(run, "status"),
                    JsonValues.String(run, "conclusion")))), cancellationToken)
            .ConfigureAwait(false);
    }

    public Task<HostingResult<PullRequestReviews>> GetReviewsAsync(
        string token,
        RemoteRepositoryRef repository,
        long number,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        var repoPath = RepoPath(repository);
        if (repoPath is null)
        {
            return Task.FromResult(InvalidRepository<PullRequestReviews>());
        }

        var request = CreateRequest(HttpMethod.Get, $"/repos/{repoPath}/pulls/{number}/reviews?per_page=100", token);
        return _client.SendAsync(request, list =>
        {
            // A reviewer's latest verdict counts, so the page is folded by author in API order.
            var latest = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Keys compare case-insensitively, so logins differing only in letter case count as
            // one reviewer.
            foreach (var review in list.EnumerateArray())
            {
                var state = JsonValues.String(review, "state");
                var user = JsonValues.String(review, "user", "login");
                // Only verdict states are stored, so COMMENTED or PENDING reviews leave an earlier
                // verdict in place, while DISMISSED overwrites it and removes that approval from
                // the count.
                if (user is not null && state is "APPROVED" or "CHANGES_REQUESTED" or "DISMISSED")
                {
                    latest[user] = state;
                }
            }

            // Example: reviewer A APPROVED, reviewer B CHANGES_REQUESTED, then A DISMISSED leaves
            // {A: DISMISSED, B: CHANGES_REQUESTED}, which gives zero approvals and changes
            // requested true.
            return new PullRequestReviews(
                latest.Values.Count(v => v == "APPROVED"),
                latest.Values.Any(v => v == "CHANGES_REQUESTED"));
        }, cancellationToken);
    }

    public async Task<HostingResult<IReadOnlyList<PullRequestComment>>> ListCommentsAsync(
        string token,
        RemoteRepositoryRef repository,
        long number,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        var repoPath = RepoPath(repository);
        if (repoPath is null)
        {
            return InvalidRepository<IReadOnlyList<PullRequestComment>>();
        }

        // Conversation comments come from the issues endpoint and carry no path or line.
        var conversation = await _client.SendAsync<IReadOnlyList<PullRequestComment>>(
            CreateRequest(HttpMethod.Get, $"/repos/{repoPath}/issues/{number}/comments?per_page=100", token),
            list => list.EnumerateArray().Select(c => MapComment(c, inline: false)).ToArray(),
            cancellationToken).ConfigureAwait(false);
        // The result already has the method's return type, so it is returned as is and the inline
        // request is skipped.
        if (conversation.Failure is not null)
        {
            return conversation;
        }

        // Inline review comments come from the pulls endpoint and keep their file path and line.
        var inline = await _client.SendAsync<IReadOnlyList<PullRequestComment>>(
            CreateRequest(HttpMethod.Get, $"/repos/{repoPath}/pulls/{number}/comments?per_page=100", token),
            list => list.EnumerateArray().Select(c => MapComment(c, inline: true)).ToArray(),
            cancellationToken).ConfigureAwait(false);
        if (inline.Failure is not null)
        {
            return inline;
        }

        // Merge the two streams by creation time; undated comments go last.
        var merged = new List<PullRequestComment>();
        // OrderBy is stable, so comments with equal times, including every undated one, keep
        // conversation-before-inline order.
        merged.AddRange(conversation.Value!.Concat(inline.Value!).OrderBy(c => c.Created ?? DateTimeOffset.MaxValue));
        return HostingResult.Ok<IReadOnlyList<PullRequestComment>>(merged);
    }

    public Task<HostingResult<PullRequestComment>> AddCommentAsync(
        string token,
        RemoteRepositoryRef repository,
        long number,
        string body,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        ArgumentException.ThrowIfNullOrWhiteSpace(body);
        var repoPath = RepoPath(repository);
        if (repoPath is null)
        {
            return Task.FromResult(InvalidRepository<PullRequestComment>());
        }

        // Posting to the issues endpoint creates a conversation comment, so the response is mapped
        // with inline false.
        var message = CreateRequest(HttpMethod.Post, $"/repos/{repoPath}/issues/{number}/comments", token);
        message.Content = HostingJsonContext.Body(
            new HostingRequestBodies.GitHubComment(body),
            HostingJsonContext.Default.GitHubComment);
        return _client.SendAsync(message, c => MapComment(c, inline: false), cancellationToken);
    }

    public Task<HostingResult<IReadOnlyList<PullRequestFile>>> ListFilesAsync(
        string token,
        RemoteRepositoryRef repository,
        long number,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        var repoPath = RepoPath(repository);
        if (repoPath is null)
        {
            return Task.FromResult(InvalidRepository<IReadOnlyList<PullRequestFile>>());
        }

        var request = CreateRequest(HttpMethod.Get, $"/repos/{repoPath}/pulls/{number}/files?per_page=100", token);
        // A missing filename throws KeyNotFoundException; previous_filename and patch may be null.
        return _client.SendAsync<IReadOnlyList<PullRequestFile>>(request, list => list.EnumerateArray().Select(file => new PullRequestFile(
            Path: JsonValues.String(file, "filename") ?? throw new KeyNotFoundException("filename"),
            OldPath: JsonValues.String(file, "previous_filename"),
            Change: JsonValues.String(file, "status") switch
            {
                "added" => PullRequestFileChange.Added,
                "removed" => PullRequestFileChange.Removed,
                "renamed" => PullRequestFileChange.Renamed,
                _ => PullRequestFileChange.Modified,
            },
            Additions: JsonValues.Number(file, "additions") is { } additions ? (int)additions : null,
            Deletions: JsonValues.Number(file, "deletions") is { } deletions ? (int)deletions : null,
            Patch: JsonValues.String(file, "patch"))).ToArray(), cancellationToken);
    }

    public Task<HostingResult<IReadOnlyList<PipelineJob>>> ListJobsAsync(
        string token,
        RemoteRepositoryRef repository,
        PipelineRunInfo run,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        ArgumentNullException.ThrowIfNull(run);
        var repoPath = RepoPath(repository);
        if (repoPath is null)
        {
            return Task.FromResult(InvalidRepository<IReadOnlyList<PipelineJob>>());
        }

        // The run id is a string taken from the caller's record, so it is escaped in the path.
        var request = CreateRequest(
            HttpMethod.Get,
            $"/repos/{repoPath}/actions/runs/{Uri.EscapeDataString(run.Id)}/jobs?per_page=100",
            token);
        // Jobs are read from the jobs member of the response object; Stage is set to null for
        // every job here, a missing name becomes "Job", and a missing id throws.
        return _client.SendAsync<IReadOnlyList<PipelineJob>>(request, root => JsonValues.Array(root, "jobs").Select(job =>
            {
                var started = JsonValues.Date(job, "started_at");
                var completed = JsonValues.Date(job, "completed_at");
                return new PipelineJob(
                    Id: JsonValues.Number(job, "id") is { } id
                        ? id.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        : throw new KeyNotFoundException("id"),
                    Name: JsonValues.String(job, "name") ?? "Job",
                    Stage: null,
                    Status: MapStatus(JsonValues.String(job, "status"), JsonValues.String(job, "conclusion")),
                    Duration: JsonValues.Span(started, completed),
                    Url: JsonValues.String(job, "html_url"));
            }).ToArray(), cancellationToken);
    }

    public Task<HostingResult<string>> GetJobLogAsync(
        string token,
        RemoteRepositoryRef repository,
        PipelineRunInfo run,
        PipelineJob job,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        ArgumentNullException.ThrowIfNull(job);
        var repoPath = RepoPath(repository);
        if (repoPath is null)
        {
            return Task.FromResult(InvalidRepository<string>());
        }

        // The path is built from the repository and the job id, and the body is returned as text
        // through SendTextAsync.
        var request = CreateRequest(
            HttpMethod.Get,
            $"/repos/{repoPath}/actions/jobs/{Uri.EscapeDataString(job.Id)}/logs",
            token);
        return _client.SendTextAsync(request, cancellationToken);
    }

    public Task<HostingResult<bool>> RerunAsync(
        string token,
        RemoteRepositoryRef repository,
        PipelineRunInfo run,
        bool failedOnly,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        ArgumentNullException.ThrowIfNull(run);
        var repoPath = RepoPath(repository);
        if (repoPath is null)
        {
            return Task.FromResult(InvalidRepository<bool>());
        }

        // failedOnly selects the endpoint that reruns only failed jobs; otherwise the whole run is
        // rerun.
        var action = failedOnly ? "rerun-failed-jobs" : "rerun";
        var request = CreateRequest(
            HttpMethod.Post,
            $"/repos/{repoPath}/actions/runs/{Uri.EscapeDataString(run.Id)}/{action}",
            token);
        // SendActionAsync takes no mapper; the outcome is reported as a HostingResult of bool.
        return _client.SendActionAsync(request, cancellationToken);
    }

    public Task<HostingResult<bool>> CancelAsync(
        string token,
        RemoteRepositoryRef repository,
        PipelineRunInfo run,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        ArgumentNullException.ThrowIfNull(run);
        var repoPath = RepoPath(repository);
        if (repoPath is null)
        {
            return Task.FromResult(InvalidRepository<bool>());
        }

        // The run id is escaped because it is a string from the caller's record.
        var request = CreateRequest(
            HttpMethod.Post,
            $"/repos/{repoPath}/actions/runs/{Uri.EscapeDataString(run.Id)}/cancel",
            token);
        return _client.SendActionAsync(request, cancellationToken);
    }

    public Task<HostingResult<bool>> MergePullRequestAsync(
        string token,
        RemoteRepositoryRef repository,
        long number,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        var repoPath = RepoPath(repository);
        if (repoPath is null)
        {
            return Task.FromResult(InvalidRepository<bool>());
        }

        // PUT is sent with no content, so no merge options travel with the request.
        var request = CreateRequest(HttpMethod.Put, $"/repos/{repoPath}/pulls/{number}/merge", token);
        return _client.SendActionAsync(request, cancellationToken);
    }

    /// <summary>
    /// The path is concatenated directly onto ApiRoot, so it must start with '/'; each call builds
    /// a new message because an HttpRequestMessage cannot be sent twice.
    /// </summary>
    internal HttpRequestMessage CreateRequest(HttpMethod method, string path, string token)
    {
        var request = new HttpRequestMessage(method, ApiRoot + path);
        // The token is sent as a bearer credential, and the Accept type asks for GitHub's JSON
        // media type.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Headers.Accept.ParseAdd("application/vnd.github+json");
        // This header pins the REST API version the mappers below expect.
        request.Headers.Add("X-GitHub-Api-Version", "2022-11-28");
        return request;
    }

    // GitHub names repositories `owner/repo`; anything else is not one of ours.
    private static string? RepoPath(RemoteRepositoryRef repository)
    {
        ArgumentNullException.ThrowIfNull(repository);
        // Example: owner "team" and name "my repo" give team/my%20repo, while owner "a/b" gives
        // null and the caller returns InvalidInput; a '/' in the name is escaped to %2F instead.
        return repository.Owner.Contains('/')
            ? null
            : Uri.EscapeDataString(repository.Owner) + "/" + Uri.EscapeDataString(repository.Name);
    }

    /// <summary>
    /// It is generic so each method can return the same failure in its own result type; the message
    /// text comes from Texts.
    /// </summary>
    private static HostingResult<T> InvalidRepository<T>() =>
        HostingResult.Fail<T>(HostingFailureKind.InvalidInput, Texts.Get("Hosting.HubProvider.19"));

    private static PullRequestInfo MapPullRequest(JsonElement pull)
    {
        // Either signal is enough, so a response carrying merged_at without a merged flag still
        // maps to Merged.
        var merged = JsonValues.Bool(pull, "merged") || JsonValues.String(pull, "merged_at") is not null;
        var state = JsonValues.String(pull, "state");
        var body = JsonValues.String(pull, "body");
        // Number, head.ref and base.ref are required and throw KeyNotFoundException when absent; a
        // missing title becomes empty.
        return new PullRequestInfo(
            Number: JsonValues.Number(pull, "number")
                ?? throw new KeyNotFoundException("number"),
            Title: JsonValues.String(pull, "title") ?? string.Empty,
            State: merged ? PullRequestState.Merged : state == "open" ? PullRequestState.Open : PullRequestState.Closed,
            IsDraft: JsonValues.Bool(pull, "draft"),
            Author: JsonValues.String(pull, "user", "login"),
            SourceBranch: JsonValues.String(pull, "head", "ref")
                ?? throw new KeyNotFoundException("head.ref"),
            TargetBranch: JsonValues.String(pull, "base", "ref")
                ?? throw new KeyNotFoundException("base.ref"),
            Url: JsonValues.String(pull, "html_url"),
            UpdatedAt: JsonValues.Date(pull, "updated_at"),
            HeadSha: JsonValues.String(pull, "head", "sha"),
            Description: body is { Length: > 0 } ? body : null);
    }

    /// <summary>
    /// Conversation comments always get null Path and Line; inline ones use line and fall back to
    /// original_line when line is absent, narrowed to int.
    /// </summary>
    private static PullRequestComment MapComment(JsonElement comment, bool inline) =>
        new(
            Author: JsonValues.String(comment, "user", "login"),
            Body: JsonValues.String(comment, "body") ?? string.Empty,
            Created: JsonValues.Date(comment, "created_at"),
            Path: inline ? JsonValues.String(comment, "path") : null,
            Line: inline ? (int?)(JsonValues.Number(comment, "line") ?? JsonValues.Number(comment, "original_line")) : null);

    /// <summary>
    /// Arms are tried in order and conclusion only matters once status is completed; for example
    /// ("completed", "stale") gives Unknown, ("in_progress", null) gives Running, and both null
    /// give Unknown.
    /// </summary>
    private static PipelineStatus MapStatus(string? status, string? conclusion) => (status, conclusion) switch
    {
        ("completed", "success") => PipelineStatus.Success,
        ("completed", "failure" or "timed_out" or "startup_failure" or "action_required") => PipelineStatus.Failed,
        ("completed", "cancelled") => PipelineStatus.Canceled,
        ("completed", "skipped" or "neutral") => PipelineStatus.Skipped,
        ("completed", _) => PipelineStatus.Unknown,
        ("in_progress", _) => PipelineStatus.Running,
        ("queued" or "waiting" or "requested" or "pending", _) => PipelineStatus.Pending,
        _ => PipelineStatus.Unknown,
    };

    private static PipelineRunInfo MapRun(JsonElement run)
    {
        var state = MapStatus(JsonValues.String(run, "status"), JsonValues.String(run, "conclusion"));
        // The start falls back from run_started_at to created_at when the former is missing.
        var started = JsonValues.Date(run, "run_started_at") ?? JsonValues.Date(run, "created_at");
        // updated_at serves as the end time only once the run is completed, so a run still in
        // progress passes a null end to JsonValues.Span.
        var finished = JsonValues.String(run, "status") == "completed" ? JsonValues.Date(run, "updated_at") : null;
        return new PipelineRunInfo(
            Id: JsonValues.Number(run, "id")?.ToString(System.Globalization.CultureInfo.InvariantCulture)
                ?? throw new KeyNotFoundException("id"),
            Name: JsonValues.String(run, "name") ?? "Workflow",
            Status: state,
            Branch: JsonValues.String(run, "head_branch"),
            CommitSha: JsonValues.String(run, "head_sha"),
            Url: JsonValues.String(run, "html_url"),
            StartedAt: started,
            Duration: JsonValues.Span(started, finished));
    }
}
