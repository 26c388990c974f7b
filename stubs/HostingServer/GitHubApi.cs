// Stand-in for the GitHub REST API (under /api/v3): only the calls GitHubProvider makes.
using static Graft.Stubs.Hosting.StandInServer;

namespace Graft.Stubs.Hosting;

internal static class GitHubApi
{
    public static void Map(RouteGroupBuilder api, Store store)
    {
        api.MapGet("/user", (HttpContext c) => Results.Json(new { id = 1, login = Login(c), name = Login(c) }));

        // Every stored repo comes back in one unpaged response, each private with an empty
        // description; GitHub pages this list and reports each repo's real visibility.
        api.MapGet("/user/repos", (HttpContext c) =>
        {
            lock (store.Gate)
            {
                return Results.Json(store.Repos.Values.OrderByDescending(r => r.Updated).Select(r => new
                {
                    id = r.Id,
                    full_name = r.Path,
                    clone_url = BaseUrl(c.Request) + "/" + r.Path + ".git",
                    description = "",
                    @private = true,
                    updated_at = Iso(r.Updated),
                }).ToList());
            }
        });

        // Any sha is answered with a null author, even one no repo holds; GitHub fails for a
        // commit it does not have.
        api.MapGet("/repos/{owner}/{repo}/commits/{sha}", (string sha) =>
            Results.Json(new { sha, author = (object?)null }));

        api.MapGet("/repos/{owner}/{repo}/pulls", (HttpContext c, string owner, string repo) =>
        {
            lock (store.Gate)
            {
                var state = c.Request.Query["state"].ToString();
                return Results.Json(store.Repo(owner + "/" + repo).Pulls
                    .Where(p => state is "" or "all" || (state == "open") == (p.State == "open"))
                    .OrderByDescending(p => p.Number).Take(PerPage(c.Request, 30))
                    .Select(p => PullJson(c, owner + "/" + repo, p)).ToList());
            }
        });

        api.MapGet("/repos/{owner}/{repo}/pulls/{number:long}", (HttpContext c, string owner, string repo, long number) =>
            WithPull(store, owner, repo, number, p => Results.Json(PullJson(c, owner + "/" + repo, p))));

        api.MapPost("/repos/{owner}/{repo}/pulls", async (HttpContext c, string owner, string repo) =>
        {
            var body = await ReadJsonAsync(c.Request);
            var (title, head, @base) = (body.Str("title"), body.Str("head"), body.Str("base"));
            // Branches are not checked against the repository, whereas GitHub answers 422 when
            // head or base does not exist; the body also falls back to a description field, which
            // GitHub's create call does not take.
            if (string.IsNullOrWhiteSpace(title) || string.IsNullOrWhiteSpace(head) || string.IsNullOrWhiteSpace(@base))
            {
                return Message(422, "Validation Failed");
            }

            lock (store.Gate)
            {
                var r = store.Repo(owner + "/" + repo);
                if (r.Pulls.Any(p => p.State == "open" && p.Head == head && p.Base == @base))
                {
                    return Message(422, "A pull request already exists for " + head + ".");
                }

                var pull = GitLabApi.NewPull(store, r, Login(c), title, body.Str("body") ?? body.Str("description") ?? "", head, @base,
                    body.TryGetProperty("draft", out var draft) && draft.ValueKind == System.Text.Json.JsonValueKind.True);
                return Results.Json(PullJson(c, r.Path, pull), statusCode: 201);
            }
        });

        api.MapPut("/repos/{owner}/{repo}/pulls/{number:long}/merge", (string owner, string repo, long number) =>
            WithPull(store, owner, repo, number, p =>
            {
                if (p.State != "open")
                {
                    return Message(405, "Pull Request is not mergeable");
                }

                p.State = "merged";
                p.MergedAt = p.Updated = DateTimeOffset.UtcNow;
                return Results.Json(new { sha = p.HeadSha, merged = true, message = "Pull Request successfully merged" });
            }));

        // Reviews and review comments are always empty here; the issue comments below are the only
        // stored discussion.
        api.MapGet("/repos/{owner}/{repo}/pulls/{number:long}/reviews", (string owner, string repo, long number) =>
            WithPull(store, owner, repo, number, _ => Results.Json(Array.Empty<object>())));

        api.MapGet("/repos/{owner}/{repo}/pulls/{number:long}/comments", (string owner, string repo, long number) =>
            WithPull(store, owner, repo, number, _ => Results.Json(Array.Empty<object>())));

        api.MapGet("/repos/{owner}/{repo}/issues/{number:long}/comments", (string owner, string repo, long number) =>
            WithPull(store, owner, repo, number, p => Results.Json(p.Comments.Select(CommentJson).ToList())));

        api.MapPost("/repos/{owner}/{repo}/issues/{number:long}/comments", async (HttpContext c, string owner, string repo, long number) =>
        {
            var text = (await ReadJsonAsync(c.Request)).Str("body");
            return WithPull(store, owner, repo, number, p =>
            {
                if (string.IsNullOrWhiteSpace(text))
                {
                    return Message(422, "Validation Failed");
                }

                var comment = new Comment(store.NextId(), Login(c), text, DateTimeOffset.UtcNow);
                p.Comments.Add(comment);
                p.Updated = comment.Created;
                return Results.Json(CommentJson(comment), statusCode: 201);
            });
        });

        // additions, deletions and changes are fixed at 1, 0 and 1 for every file whatever its
        // patch, and previous_filename is always null, unlike GitHub, which counts lines and
        // reports renames.
        api.MapGet("/repos/{owner}/{repo}/pulls/{number:long}/files", (string owner, string repo, long number) =>
            WithPull(store, owner, repo, number, p => Results.Json(p.Files.Select(f => new
            {
                filename = f.Path, previous_filename = (string?)null, status = f.Status, additions = 1, deletions = 0, changes = 1, patch = f.Patch,
            }).ToList())));

        api.MapGet("/repos/{owner}/{repo}/actions/runs", (HttpContext c, string owner, string repo) =>
        {
            var (branch, sha) = (c.Request.Query["branch"].ToString(), c.Request.Query["head_sha"].ToString());
            lock (store.Gate)
            {
                var runs = store.Repo(owner + "/" + repo).Runs
                    .Where(r => (branch.Length == 0 || r.Branch == branch) && (sha.Length == 0 || r.Sha == sha))
                    .OrderByDescending(r => r.Id).ToList();
                return Results.Json(new { total_count = runs.Count, workflow_runs = runs.Take(PerPage(c.Request, 30)).Select(r => RunJson(c, owner + "/" + repo, r)).ToList() });
            }
        });

        api.MapGet("/repos/{owner}/{repo}/commits/{sha}/check-runs", (string owner, string repo, string sha) =>
        {
            lock (store.Gate)
            {
                var jobs = store.Repo(owner + "/" + repo).Runs.Where(r => r.Sha == sha).SelectMany(r => r.Jobs).ToList();
                return Results.Json(new
                {
                    total_count = jobs.Count,
                    check_runs = jobs.Select(j => new { id = j.Id, name = j.Name, status = Status(j.State), conclusion = Conclusion(j.State) }).ToList(),
                });
            }
        });

        api.MapGet("/repos/{owner}/{repo}/actions/runs/{id:long}/jobs", (HttpContext c, string owner, string repo, long id) =>
            WithRun(store, owner, repo, id, run => Results.Json(new
            {
                total_count = run.Jobs.Count,
                jobs = run.Jobs.Select(j => new
                {
                    id = j.Id,
                    run_id = run.Id,
                    name = j.Name,
                    status = Status(j.State),
                    conclusion = Conclusion(j.State),
                    started_at = Iso(j.Started),
                    completed_at = Iso(j.Completed),
                    html_url = $"{BaseUrl(c.Request)}/{owner}/{repo}/actions/runs/{run.Id}/job/{j.Id}",
                }).ToList(),
            })));

        // The log text is returned directly; GitHub answers this call with a 302 redirect to a
        // download URL.
        api.MapGet("/repos/{owner}/{repo}/actions/jobs/{id:long}/logs", (string owner, string repo, long id) =>
        {
            lock (store.Gate)
            {
                return store.Repo(owner + "/" + repo).Job(id) is { } job ? Results.Text(job.Log, "text/plain") : Message(404, "Not Found");
            }
        });

        api.MapPost("/repos/{owner}/{repo}/actions/runs/{id:long}/rerun", (string owner, string repo, long id) =>
            WithRun(store, owner, repo, id, run => Rerun(run, failedOnly: false)));

        api.MapPost("/repos/{owner}/{repo}/actions/runs/{id:long}/rerun-failed-jobs", (string owner, string repo, long id) =>
            WithRun(store, owner, repo, id, run => Rerun(run, failedOnly: true)));

        api.MapPost("/repos/{owner}/{repo}/actions/runs/{id:long}/cancel", (string owner, string repo, long id) =>
            WithRun(store, owner, repo, id, run => run.Cancel()
                ? Results.Json(new { }, statusCode: 202)
                : Message(409, "Cannot cancel a workflow run that is completed.")));
    }

    private static IResult Rerun(Run run, bool failedOnly)
    {
        if (run.State == JobState.Running)
        {
            return Message(403, "This workflow is already running");
        }

        run.Rerun(failedOnly);
        return Results.Json(new { }, statusCode: 201);
    }

    private static IResult WithPull(Store store, string owner, string repo, long number, Func<Pull, IResult> answer)
    {
        lock (store.Gate)
        {
            return store.Repo(owner + "/" + repo).Pull(number) is { } pull ? answer(pull) : Message(404, "Not Found");
        }
    }

    private static IResult WithRun(Store store, string owner, string repo, long id, Func<Run, IResult> answer)
    {
        lock (store.Gate)
        {
            return store.Repo(owner + "/" + repo).Run(id) is { } run ? answer(run) : Message(404, "Not Found");
        }
    }

    private static string Status(JobState state) => state == JobState.Running ? "in_progress" : "completed";

    private static string? Conclusion(JobState state) => state switch
    {
        JobState.Success => "success",
        JobState.Failed => "failure",
        JobState.Canceled => "cancelled",
        _ => null,
    };

    private static object CommentJson(Comment comment) => new
    {
        id = comment.Id,
        user = new { login = comment.Author },
        body = comment.Body,
        created_at = Iso(comment.Created),
    };

    private static object RunJson(HttpContext c, string path, Run run) => new
    {
        id = run.Id,
        name = "CI",
        status = Status(run.State),
        conclusion = Conclusion(run.State),
        head_branch = run.Branch,
        head_sha = run.Sha,
        html_url = $"{BaseUrl(c.Request)}/{path}/actions/runs/{run.Id}",
        run_started_at = Iso(run.Created),
        created_at = Iso(run.Created),
        updated_at = Iso(run.Updated),
    };

    private static object PullJson(HttpContext c, string path, Pull pull) => new
    {
        id = pull.Id,
        number = pull.Number,
        title = pull.Title,
        body = pull.Body,
        state = pull.State == "open" ? "open" : "closed",
        merged = pull.State == "merged",
        merged_at = Iso(pull.MergedAt),
        draft = pull.Draft,
        user = new { login = pull.Author },
        head = new { @ref = pull.Head, sha = pull.HeadSha },
        @base = new { @ref = pull.Base },
        html_url = $"{BaseUrl(c.Request)}/{path}/pull/{pull.Number}",
        created_at = Iso(pull.Created),
        updated_at = Iso(pull.Updated),
    };
}
