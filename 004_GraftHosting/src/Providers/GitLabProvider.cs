/*
 * Adapts the hosting-provider operations to the GitLab v4 REST API. Each public method checks its
 * arguments, builds a request with CreateRequest and passes it to the shared HostingHttpClient
 * together with a lambda or static mapper that turns the JSON reply into a provider-neutral
 * record. Projects are addressed by their URL-encoded path and merge requests by their
 * project-scoped iid, so no lookup call is needed first. The static mappers hold all translation
 * of GitLab field names and status strings. GetChecksAsync is the only method that chains two
 * requests: it feeds the id of the merge request's first listed pipeline into a jobs query.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using Graft.Hosting.Accounts;
using Graft.Hosting.Remotes;

namespace Graft.Hosting.Providers;

/// <summary>The GitLab REST v4 provider.</summary>
public sealed class GitLabProvider : IHostingProvider
{
    /// <summary>
    /// Marks a draft through the title. CreatePullRequestAsync adds it and MapMergeRequest reads it
    /// back, both ignoring case, so a title created here is recognised as a draft when it is listed
    /// again.
    /// </summary>
    private const string DraftPrefix = "Draft: ";
    private readonly HostingHttpClient _client;

    internal GitLabProvider(string serverUrl, HostingHttpClient client)
    {
        ServerUrl = serverUrl;
        _client = client;
    }

    /// <inheritdoc />
    public HostingProviderKind Kind => HostingProviderKind.GitLab;

    /// <inheritdoc />
    public string ServerUrl { get; }

    /// <summary>
    /// Every request path from CreateRequest is appended to this root.
    /// </summary>
    internal string ApiRoot => ServerUrl + "/api/v4";

    /// <inheritdoc />
    public Task<HostingResult<HostingUser>> GetCurrentUserAsync(string token, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        // A missing username throws KeyNotFoundException inside the mapper. A missing or empty
        // display name falls back to the username, so HostingUser always gets a non-empty name.
        return _client.SendAsync(CreateRequest(HttpMethod.Get, "/user", token), user =>
        {
            var username = JsonValues.String(user, "username") ?? throw new KeyNotFoundException("username");
            var name = JsonValues.String(user, "name");
            return new HostingUser(username, name is { Length: > 0 } ? name : username);
        }, cancellationToken);
    }

    /// <inheritdoc />
    public Task<HostingResult<IReadOnlyList<PullRequestInfo>>> ListPullRequestsAsync(
        string token, RemoteRepositoryRef repository, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        // Only open merge requests are asked for, and only one page of at most 50; further pages
        // are never requested.
        return _client.SendAsync<IReadOnlyList<PullRequestInfo>>(
            CreateRequest(HttpMethod.Get, $"/projects/{ProjectId(repository)}/merge_requests?state=opened&per_page=50", token),
            list => list.EnumerateArray().Select(MapMergeRequest).ToArray(), cancellationToken);
    }

    /// <inheritdoc />
    public Task<HostingResult<PullRequestInfo>> GetPullRequestAsync(
        string token, RemoteRepositoryRef repository, long number, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        return _client.SendAsync(
            CreateRequest(HttpMethod.Get, $"/projects/{ProjectId(repository)}/merge_requests/{number}", token),
            MapMergeRequest, cancellationToken);
    }

    /// <inheritdoc />
    public Task<HostingResult<PullRequestInfo>> CreatePullRequestAsync(
        string token, RemoteRepositoryRef repository, CreatePullRequestRequest request, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        ArgumentNullException.ThrowIfNull(request);
        // The prefix is added only when a draft is requested and the title lacks it in any casing.
        // For example "Fix login" becomes "Draft: Fix login", while "draft: Fix login" is kept as
        // it is, so the prefix is never doubled.
        var title = request.Draft && !request.Title.StartsWith(DraftPrefix, StringComparison.OrdinalIgnoreCase)
            ? DraftPrefix + request.Title
            : request.Title;
        var message = CreateRequest(HttpMethod.Post, $"/projects/{ProjectId(repository)}/merge_requests", token);
        message.Content = HostingJsonContext.Body(
            new HostingRequestBodies.GitLabMergeRequest(title, request.Body, request.Head, request.Base),
            HostingJsonContext.Default.GitLabMergeRequest);
        return _client.SendAsync(message, MapMergeRequest, cancellationToken);
    }

    /// <inheritdoc />
    public Task<HostingResult<IReadOnlyList<PipelineRunInfo>>> ListPipelineRunsAsync(
        string token, RemoteRepositoryRef repository, string? branch, string? commitSha, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        // The query starts with the page size so each optional filter can simply append "&…". Both
        // filters are escaped, so a branch "feature/x" is sent as "ref=feature%2Fx". Without
        // either filter the project's latest 30 pipelines are returned.
        var query = "per_page=30";
        if (!string.IsNullOrEmpty(branch)) query += "&ref=" + Uri.EscapeDataString(branch);
        if (!string.IsNullOrEmpty(commitSha)) query += "&sha=" + Uri.EscapeDataString(commitSha);
        return _client.SendAsync<IReadOnlyList<PipelineRunInfo>>(
            CreateRequest(HttpMethod.Get, $"/projects/{ProjectId(repository)}/pipelines?{query}", token),
            list => list.EnumerateArray().Select(MapPipeline).ToArray(), cancellationToken);
    }

    /// <inheritdoc />
    public async Task<HostingResult<ChecksSummary>> GetChecksAsync(
        string token, RemoteRepositoryRef repository, PullRequestInfo pullRequest, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        ArgumentNullException.ThrowIfNull(pullRequest);
        // Only one pipeline of the merge request is requested. The mapper takes the "id" of the
        // first element, and FirstOrDefault yields null when the array is empty.
        var pipeline = await _client.SendAsync(
            CreateRequest(HttpMethod.Get, $"/projects/{ProjectId(repository)}/merge_requests/{pullRequest.Number}/pipelines?per_page=1", token),
            list => list.EnumerateArray().Select(p => JsonValues.Number(p, "id")).FirstOrDefault(), cancellationToken)
            .ConfigureAwait(false);
        // A transport or API failure from the first call is passed on unchanged as a ChecksSummary
        // failure.
        if (pipeline.Failure is { } failure) return HostingResult.Fail<ChecksSummary>(failure);
        // A merge request with no pipeline is not an error: it reports ChecksSummary.None and
        // skips the second request.
        if (pipeline.Value is not { } id) return HostingResult.Ok(ChecksSummary.None);
        // Each job's status string goes through MapStatus before ChecksSummary.From aggregates it.
        // Only the first 100 jobs of the pipeline are counted.
        return await _client.SendAsync(
            CreateRequest(HttpMethod.Get, $"/projects/{ProjectId(repository)}/pipelines/{id}/jobs?per_page=100", token),
            list => ChecksSummary.From(list.EnumerateArray().Select(job => MapStatus(JsonValues.String(job, "status")))), cancellationToken)
            .ConfigureAwait(false);
    }

    /// <inheritdoc />
    public Task<HostingResult<PullRequestReviews>> GetReviewsAsync(
        string token, RemoteRepositoryRef repository, long number, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        // The review count is the number of entries in "approved_by". The second
        // PullRequestReviews argument is always false here.
        return _client.SendAsync(
            CreateRequest(HttpMethod.Get, $"/projects/{ProjectId(repository)}/merge_requests/{number}/approvals", token),
            root => new PullRequestReviews(JsonValues.Array(root, "approved_by").Count(), false),
            cancellationToken);
    }

    /// <inheritdoc />
    public async Task<HostingResult<string?>> GetAuthorAvatarUrlAsync(
        string token, RemoteRepositoryRef repository, string commitSha, string authorEmail, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        ArgumentException.ThrowIfNullOrWhiteSpace(authorEmail);
        // The email is trimmed before escaping, so surrounding whitespace does not change the
        // lookup.
        var result = await _client.SendAsync(
            CreateRequest(HttpMethod.Get, "/avatar?email=" + Uri.EscapeDataString(authorEmail.Trim()), token),
            root => JsonValues.String(root, "avatar_url"), cancellationToken).ConfigureAwait(false);
        // A NotFound failure becomes a successful null, meaning no avatar. Every other failure,
        // and every success, is returned as it is.
        return result.Failure is { Kind: HostingFailureKind.NotFound }
            ? HostingResult.Ok<string?>(null)
            : result;
    }

    /// <inheritdoc />
    public Task<HostingResult<IReadOnlyList<HostedRepository>>> ListRepositoriesAsync(
        string token, CancellationToken cancellationToken)
    {
        // A repository counts as private whenever visibility is anything but "public", so
        // "internal" projects also map to private. Entries without an HTTPS clone URL are dropped
        // after mapping, and only the first 100 projects are read.
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        // "simple" keeps the payload small; membership = the token's user is a member.
        return _client.SendAsync<IReadOnlyList<HostedRepository>>(
            CreateRequest(HttpMethod.Get, "/projects?membership=true&simple=true&per_page=100&order_by=last_activity_at", token),
            list => list.EnumerateArray()
                .Select(r => new HostedRepository(
                    JsonValues.String(r, "path_with_namespace") ?? string.Empty,
                    JsonValues.String(r, "http_url_to_repo") ?? string.Empty,
                    JsonValues.String(r, "description"),
                    JsonValues.String(r, "visibility") != "public",
                    JsonValues.Date(r, "last_activity_at")))
                .Where(r => r.CloneUrl.Length > 0)
                .ToArray(),
            cancellationToken);
    }

    /// <inheritdoc />
    public Task<HostingResult<IReadOnlyList<PullRequestComment>>> ListCommentsAsync(
        string token, RemoteRepositoryRef repository, long number, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        // Notes are requested oldest first, and system notes are filtered out so only user
        // comments remain. Diff notes carry position.new_path and position.new_line, which fill
        // the file path and the line; the line is narrowed from the JSON number to int.
        return _client.SendAsync<IReadOnlyList<PullRequestComment>>(
            CreateRequest(HttpMethod.Get, $"/projects/{ProjectId(repository)}/merge_requests/{number}/notes?sort=asc&order_by=created_at&per_page=100", token),
            list => list.EnumerateArray()
                .Where(note => !JsonValues.Bool(note, "system"))
                .Select(note => new PullRequestComment(
                    JsonValues.String(note, "author", "username"),
                    JsonValues.String(note, "body") ?? string.Empty,
                    JsonValues.Date(note, "created_at"),
                    JsonValues.String(note, "position", "new_path"),
                    JsonValues.Number(note, "position", "new_line") is { } line ? (int)line : null))
                .ToArray(),
            cancellationToken);
    }

    /// <inheritdoc />
    public Task<HostingResult<PullRequestComment>> AddCommentAsync(
        string token, RemoteRepositoryRef repository, long number, string body, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        ArgumentException.ThrowIfNullOrWhiteSpace(body);
        // The posted body is sent as a JSON document. The reply is mapped with the submitted text
        // as a fallback when "body" is missing, and path and line are null because the note is not
        // tied to a diff position.
        var message = CreateRequest(HttpMethod.Post, $"/projects/{ProjectId(repository)}/merge_requests/{number}/notes", token);
        message.Content = HostingJsonContext.Body(
            new HostingRequestBodies.GitHubComment(body), HostingJsonContext.Default.GitHubComment);
        return _client.SendAsync(message,
            note => new PullRequestComment(
                JsonValues.String(note, "author", "username"),
                JsonValues.String(note, "body") ?? body,
                JsonValues.Date(note, "created_at"), null, null),
            cancellationToken);
    }

    /// <inheritdoc />
    public Task<HostingResult<IReadOnlyList<PullRequestFile>>> ListFilesAsync(
        string token, RemoteRepositoryRef repository, long number, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        // The diffs endpoint carries patch + stats; large MRs page at 100 files.
        return _client.SendAsync<IReadOnlyList<PullRequestFile>>(
            CreateRequest(HttpMethod.Get, $"/projects/{ProjectId(repository)}/merge_requests/{number}/diffs?per_page=100", token),
            list => list.EnumerateArray().Select(MapDiff).ToArray(), cancellationToken);
    }

    /// <inheritdoc />
    public Task<HostingResult<IReadOnlyList<PipelineJob>>> ListJobsAsync(
        string token, RemoteRepositoryRef repository, PipelineRunInfo run, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        ArgumentNullException.ThrowIfNull(run);
        // A job without "id" throws; the id is turned into a string with the invariant culture so
        // it can be escaped back into later paths. A missing name becomes "Job". Reverse flips the
        // order in which the API listed the jobs.
        return _client.SendAsync<IReadOnlyList<PipelineJob>>(
            CreateRequest(HttpMethod.Get, $"/projects/{ProjectId(repository)}/pipelines/{Uri.EscapeDataString(run.Id)}/jobs?per_page=100", token),
            list => list.EnumerateArray().Select(job => new PipelineJob(
                (JsonValues.Number(job, "id") ?? throw new KeyNotFoundException("id")).ToString(System.Globalization.CultureInfo.InvariantCulture),
                JsonValues.String(job, "name") ?? "Job",
                JsonValues.String(job, "stage"),
                MapStatus(JsonValues.String(job, "status")),
                Seconds(job, "duration"),
                JsonValues.String(job, "web_url"))).Reverse().ToArray(), cancellationToken);
    }

    /// <inheritdoc />
    public Task<HostingResult<string>> GetJobLogAsync(
        string token, RemoteRepositoryRef repository, PipelineRunInfo run, PipelineJob job,
        CancellationToken cancellationToken)
    {
        // Only job.Id is used to build the trace path; the run argument is not read.
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        ArgumentNullException.ThrowIfNull(job);
        // GitLab serves the full plain-text trace from the job id directly.
        return _client.SendTextAsync(
            CreateRequest(HttpMethod.Get, $"/projects/{ProjectId(repository)}/jobs/{Uri.EscapeDataString(job.Id)}/trace", token),
            cancellationToken);
    }

    /// <inheritdoc />
    public Task<HostingResult<bool>> RerunAsync(
        string token, RemoteRepositoryRef repository, PipelineRunInfo run, bool failedOnly, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        ArgumentNullException.ThrowIfNull(run);
        // A failed-only rerun retries the existing pipeline in place. Otherwise a new pipeline is
        // started on the run's branch, which must be non-empty; without a branch the call fails
        // with NotSupported and sends no request.
        if (failedOnly)
            return _client.SendActionAsync(
                CreateRequest(HttpMethod.Post, $"/projects/{ProjectId(repository)}/pipelines/{Uri.EscapeDataString(run.Id)}/retry", token),
                cancellationToken);
        if (run.Branch is not { Length: > 0 } branch)
            return Task.FromResult(HostingResult.Fail<bool>(HostingFailureKind.NotSupported, Graft.Core.Text.Texts.Get("Hosting.BitbucketProvider.17")));
        // A fresh pipeline on the same ref.
        return _client.SendActionAsync(
            CreateRequest(HttpMethod.Post, $"/projects/{ProjectId(repository)}/pipeline?ref=" + Uri.EscapeDataString(branch), token),
            cancellationToken);
    }

    /// <inheritdoc />
    public Task<HostingResult<bool>> CancelAsync(
        string token, RemoteRepositoryRef repository, PipelineRunInfo run, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        ArgumentNullException.ThrowIfNull(run);
        // Cancels the pipeline identified by run.Id, which is escaped because it is a string taken
        // from the caller's record.
        return _client.SendActionAsync(
            CreateRequest(HttpMethod.Post, $"/projects/{ProjectId(repository)}/pipelines/{Uri.EscapeDataString(run.Id)}/cancel", token),
            cancellationToken);
    }

    /// <inheritdoc />
    public Task<HostingResult<bool>> MergePullRequestAsync(
        string token, RemoteRepositoryRef repository, long number, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        // string.Create with the invariant culture keeps the long number formatted the same in
        // every locale.
        return _client.SendActionAsync(
            CreateRequest(HttpMethod.Put, string.Create(System.Globalization.CultureInfo.InvariantCulture, $"/projects/{ProjectId(repository)}/merge_requests/{number}/merge"), token),
            cancellationToken);
    }

    internal HttpRequestMessage CreateRequest(HttpMethod method, string path, string token)
    {
        // The path is joined raw, so each caller must escape its own path segments and query
        // values itself, as ProjectId and the Uri.EscapeDataString calls do.
        var message = new HttpRequestMessage(method, ApiRoot + path);
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        message.Headers.Accept.ParseAdd("application/json");
        return message;
    }

    /// <summary>URL-encoded full path — GitLab accepts it in place of a numeric id.</summary>
    private static string ProjectId(RemoteRepositoryRef repository)
    {
        // Escaping makes the slashes part of one segment: "group/sub/repo" becomes
        // "group%2Fsub%2Frepo", which the API accepts in place of the numeric project id.
        ArgumentNullException.ThrowIfNull(repository);
        return Uri.EscapeDataString(repository.Path);
    }

    private static PullRequestInfo MapMergeRequest(JsonElement mr)
    {
        // Any state other than "opened" or "merged", including a missing one, maps to Closed.
        var state = JsonValues.String(mr, "state") switch
        {
            "opened" => PullRequestState.Open,
            "merged" => PullRequestState.Merged,
            _ => PullRequestState.Closed,
        };
        var title = JsonValues.String(mr, "title") ?? string.Empty;
        // Draft is true when either API flag is set or when the title starts with the prefix, so
        // both flag forms and a title-only marker are recognised.
        var draft = JsonValues.Bool(mr, "draft") || JsonValues.Bool(mr, "work_in_progress")
                    || title.StartsWith(DraftPrefix, StringComparison.OrdinalIgnoreCase);
        // iid, source_branch and target_branch are required and throw KeyNotFoundException when
        // missing. The note count is narrowed to int, and an empty description becomes null.
        return new PullRequestInfo(
            Number: JsonValues.Number(mr, "iid") ?? throw new KeyNotFoundException("iid"),
            Title: title,
            State: state,
            IsDraft: draft,
            Author: JsonValues.String(mr, "author", "username"),
            SourceBranch: JsonValues.String(mr, "source_branch") ?? throw new KeyNotFoundException("source_branch"),
            TargetBranch: JsonValues.String(mr, "target_branch") ?? throw new KeyNotFoundException("target_branch"),
            Url: JsonValues.String(mr, "web_url"),
            UpdatedAt: JsonValues.Date(mr, "updated_at"),
            HeadSha: JsonValues.String(mr, "sha"),
            CommentCount: JsonValues.Number(mr, "user_notes_count") is { } notes ? (int)notes : null,
            Description: JsonValues.String(mr, "description") is { Length: > 0 } body ? body : null);
    }

    private static PullRequestFile MapDiff(JsonElement diff)
    {
        // The unified-diff text of this file. It may be empty or missing, and then the counts and
        // Patch stay null rather than zero.
        var patch = JsonValues.String(diff, "diff");
        // The flags are checked in this order, so an entry flagged both new and renamed maps to
        // Added. Only Renamed keeps old_path as OldPath.
        var change = JsonValues.Bool(diff, "new_file") ? PullRequestFileChange.Added
            : JsonValues.Bool(diff, "deleted_file") ? PullRequestFileChange.Removed
            : JsonValues.Bool(diff, "renamed_file") ? PullRequestFileChange.Renamed
            : PullRequestFileChange.Modified;
        // Stats are not in the GitLab payload — derive them from the unified-diff lines,
        // excluding the file headers.
        int? additions = null, deletions = null;
        // Counts lines by their first character and skips the "+++" and "---" header lines. For
        // example, "--- a/f", "+++ b/f", "-old", "+new", "+more" gives 2 additions and 1 deletion.
        if (!string.IsNullOrEmpty(patch))
        {
            var lines = patch.Split('\n');
            additions = lines.Count(l => l.StartsWith('+') && !l.StartsWith("+++", StringComparison.Ordinal));
            deletions = lines.Count(l => l.StartsWith('-') && !l.StartsWith("---", StringComparison.Ordinal));
        }
        // new_path is required even for a deleted file. An empty patch is stored as null so that
        // "no diff" looks the same whether the field was empty or absent.
        return new PullRequestFile(
            Path: JsonValues.String(diff, "new_path") ?? throw new KeyNotFoundException("new_path"),
            OldPath: change == PullRequestFileChange.Renamed ? JsonValues.String(diff, "old_path") : null,
            Change: change,
            Additions: additions,
            Deletions: deletions,
            Patch: string.IsNullOrEmpty(patch) ? null : patch);
    }

    /// <summary>
    /// Returns null unless the property exists and is a JSON number, so a JSON null or a missing
    /// duration gives no TimeSpan. Fractional seconds are kept.
    /// </summary>
    private static TimeSpan? Seconds(JsonElement element, string name) =>
        element.TryGetProperty(name, out var child) && child.ValueKind == JsonValueKind.Number
            ? TimeSpan.FromSeconds(child.GetDouble()) : null;

    // GitLab job/pipeline statuses.
    private static PipelineStatus MapStatus(string? status) => status switch
    {
        "created" or "pending" or "waiting_for_resource" or "preparing" or "scheduled" or "manual"
            => PipelineStatus.Pending,
        "running" => PipelineStatus.Running,
        "success" => PipelineStatus.Success,
        "failed" => PipelineStatus.Failed,
        "canceled" or "canceling" => PipelineStatus.Canceled,
        "skipped" => PipelineStatus.Skipped,
        _ => PipelineStatus.Unknown,
    };

    /// <summary>
    /// Maps one pipeline list entry; the same MapStatus table is shared with jobs and checks.
    /// </summary>
    private static PipelineRunInfo MapPipeline(JsonElement pipeline)
    {
        var status = MapStatus(JsonValues.String(pipeline, "status"));
        var created = JsonValues.Date(pipeline, "created_at");
        // Pipelines still running or pending get no end time. For the others, updated_at stands in
        // as the finish time that Duration is measured to.
        var finished = status is PipelineStatus.Running or PipelineStatus.Pending
            ? null : JsonValues.Date(pipeline, "updated_at");
        // The id is required and formatted with the invariant culture, so pipeline 123 is named
        // "Pipeline #123".
        var id = (JsonValues.Number(pipeline, "id") ?? throw new KeyNotFoundException("id"))
            .ToString(System.Globalization.CultureInfo.InvariantCulture);
        return new PipelineRunInfo(
            Id: id,
            Name: "Pipeline #" + id,
            Status: status,
            Branch: JsonValues.String(pipeline, "ref"),
            CommitSha: JsonValues.String(pipeline, "sha"),
            Url: JsonValues.String(pipeline, "web_url"),
            StartedAt: created,
            Duration: JsonValues.Span(created, finished));
    }
}
