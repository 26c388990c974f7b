// Stand-in for the GitLab REST API (under /api/v4): only the calls GitLabProvider makes.
// {id} is the URL-encoded project path (owner%2Frepo).
using static Graft.Stubs.Hosting.StandInServer;

namespace Graft.Stubs.Hosting;

internal static class GitLabApi
{
    public static void Map(RouteGroupBuilder api, Store store)
    {
        api.MapGet("/user", (HttpContext c) => Results.Json(new { id = 1, username = Login(c), name = Login(c) }));

        // Always a null avatar_url; the email that GitLab requires for this call is ignored.
        api.MapGet("/avatar", () => Results.Json(new { avatar_url = (string?)null }));

        // All stored repos come back in one unpaged response, each private with an empty
        // description.
        api.MapGet("/projects", (HttpContext c) =>
        {
            lock (store.Gate)
            {
                return Results.Json(store.Repos.Values.OrderByDescending(r => r.Updated).Select(r => new
                {
                    id = r.Id,
                    path_with_namespace = r.Path,
                    http_url_to_repo = BaseUrl(c.Request) + "/" + r.Path + ".git",
                    description = "",
                    visibility = "private",
                    last_activity_at = Iso(r.Updated),
                }).ToList());
            }
        });

        api.MapGet("/projects/{id}/merge_requests", (HttpContext c, string id) =>
        {
            var state = c.Request.Query["state"].ToString();
            lock (store.Gate)
            {
                var repo = store.Repo(Decode(id));
                return Results.Json(repo.Pulls.Where(p => state is "" or "all" || StateName(p) == state)
                    .OrderByDescending(p => p.Number).Take(PerPage(c.Request, 20))
                    .Select(p => MergeRequestJson(c, repo, p)).ToList());
            }
        });

        api.MapGet("/projects/{id}/merge_requests/{iid:long}", (HttpContext c, string id, long iid) =>
            WithPull(store, id, iid, (repo, p) => Results.Json(MergeRequestJson(c, repo, p))));

        api.MapPost("/projects/{id}/merge_requests", async (HttpContext c, string id) =>
        {
            var body = await ReadJsonAsync(c.Request);
            var (title, source, target) = (body.Str("title"), body.Str("source_branch"), body.Str("target_branch"));
            if (string.IsNullOrWhiteSpace(title) || string.IsNullOrWhiteSpace(source) || string.IsNullOrWhiteSpace(target))
            {
                return Message(400, "title, source_branch and target_branch are missing");
            }

            lock (store.Gate)
            {
                var repo = store.Repo(Decode(id));
                if (repo.Pulls.Any(p => p.State == "open" && p.Head == source && p.Base == target))
                {
                    return Message(409, "Another open merge request already exists for this source branch");
                }

                // Draft is taken only from a "Draft:" title prefix; GitLab also marks titles
                // starting with [Draft] or (Draft) as drafts.
                var pull = NewPull(store, repo, Login(c), title, body.Str("description") ?? "", source, target,
                    title.StartsWith("Draft:", StringComparison.OrdinalIgnoreCase));
                return Results.Json(MergeRequestJson(c, repo, pull), statusCode: 201);
            }
        });

        api.MapPut("/projects/{id}/merge_requests/{iid:long}/merge", (HttpContext c, string id, long iid) =>
            WithPull(store, id, iid, (repo, p) =>
            {
                if (p.State != "open")
                {
                    return Message(405, "405 Method Not Allowed");
                }

                p.State = "merged";
                p.MergedAt = p.Updated = DateTimeOffset.UtcNow;
                return Results.Json(MergeRequestJson(c, repo, p));
            }));

        // approved_by is always empty, so no merge request ever shows an approval.
        api.MapGet("/projects/{id}/merge_requests/{iid:long}/approvals", (string id, long iid) =>
            WithPull(store, id, iid, (_, _) => Results.Json(new { approved_by = Array.Empty<object>() })));

        api.MapGet("/projects/{id}/merge_requests/{iid:long}/notes", (string id, long iid) =>
            WithPull(store, id, iid, (_, p) => Results.Json(p.Comments.Select(NoteJson).ToList())));

        api.MapPost("/projects/{id}/merge_requests/{iid:long}/notes", async (HttpContext c, string id, long iid) =>
        {
            var text = (await ReadJsonAsync(c.Request)).Str("body");
            return WithPull(store, id, iid, (_, p) =>
            {
                if (string.IsNullOrWhiteSpace(text))
                {
                    return Message(400, "body is missing");
                }

                var note = new Comment(store.NextId(), Login(c), text, DateTimeOffset.UtcNow);
                p.Comments.Add(note);
                p.Updated = note.Created;
                return Results.Json(NoteJson(note), statusCode: 201);
            });
        });

        // old_path always equals new_path and renamed_file is always false, so renames never
        // appear, unlike GitLab's diffs.
        api.MapGet("/projects/{id}/merge_requests/{iid:long}/diffs", (string id, long iid) =>
            WithPull(store, id, iid, (_, p) => Results.Json(p.Files.Select(f => new
            {
                old_path = f.Path, new_path = f.Path, new_file = f.Status == "added", renamed_file = false, deleted_file = f.Status == "removed", diff = f.Patch,
            }).ToList())));

        api.MapGet("/projects/{id}/merge_requests/{iid:long}/pipelines", (HttpContext c, string id, long iid) =>
            WithPull(store, id, iid, (repo, p) => Results.Json(repo.Runs.Where(r => r.Sha == p.HeadSha)
                .OrderByDescending(r => r.Id).Take(PerPage(c.Request, 20)).Select(r => PipelineJson(c, repo, r)).ToList())));

        api.MapGet("/projects/{id}/pipelines", (HttpContext c, string id) =>
        {
            var (branch, sha) = (c.Request.Query["ref"].ToString(), c.Request.Query["sha"].ToString());
            lock (store.Gate)
            {
                var repo = store.Repo(Decode(id));
                return Results.Json(repo.Runs
                    .Where(r => (branch.Length == 0 || r.Branch == branch) && (sha.Length == 0 || r.Sha == sha))
                    .OrderByDescending(r => r.Id).Take(PerPage(c.Request, 20)).Select(r => PipelineJson(c, repo, r)).ToList());
            }
        });

        api.MapPost("/projects/{id}/pipeline", (HttpContext c, string id) =>
        {
            var branch = c.Request.Query["ref"].ToString();
            if (branch.Length == 0)
            {
                return Message(400, "ref is missing");
            }

            lock (store.Gate)
            {
                var repo = store.Repo(Decode(id));
                // The sha comes from the newest pull with that head, or a made-up one; the branch
                // is not checked, whereas GitLab rejects a ref the repository lacks.
                var sha = repo.Pulls.LastOrDefault(p => p.Head == branch)?.HeadSha ?? Store.FakeSha(repo.Path + ":" + branch);
                return Results.Json(PipelineJson(c, repo, store.NewRun(repo, branch, sha)), statusCode: 201);
            }
        });

        api.MapGet("/projects/{id}/pipelines/{pid:long}/jobs", (HttpContext c, string id, long pid) =>
            WithRun(store, id, pid, (repo, run) => Results.Json(run.Jobs.AsEnumerable().Reverse().Select(j => new
            {
                id = j.Id,
                name = j.Name,
                stage = j.Stage,
                status = StatusName(j.State),
                duration = j.Started is { } start ? ((j.Completed ?? DateTimeOffset.UtcNow) - start).TotalSeconds : (double?)null,
                web_url = $"{BaseUrl(c.Request)}/{repo.Path}/-/jobs/{j.Id}",
            }).ToList())));

        api.MapGet("/projects/{id}/jobs/{jid:long}/trace", (string id, long jid) =>
        {
            lock (store.Gate)
            {
                return store.Repo(Decode(id)).Job(jid) is { } job ? Results.Text(job.Log, "text/plain") : Message(404, "404 Not found");
            }
        });

        api.MapPost("/projects/{id}/pipelines/{pid:long}/retry", (HttpContext c, string id, long pid) =>
            WithRun(store, id, pid, (repo, run) =>
            {
                if (run.State == JobState.Running)
                {
                    return Message(403, "403 Forbidden - Pipeline is running");
                }

                run.Rerun(failedOnly: true);
                return Results.Json(PipelineJson(c, repo, run), statusCode: 201);
            }));

        api.MapPost("/projects/{id}/pipelines/{pid:long}/cancel", (HttpContext c, string id, long pid) =>
            WithRun(store, id, pid, (repo, run) =>
            {
                run.Cancel();
                return Results.Json(PipelineJson(c, repo, run));
            }));
    }

    /// <summary>Opens a pull (merge) request and records a pipeline run for its head.</summary>
    internal static Pull NewPull(Store store, Repo repo, string author, string title, string body, string head, string @base, bool draft)
    {
        var now = DateTimeOffset.UtcNow;
        // When ReadGit finds nothing, a made-up sha from path, head and number and one added file
        // named after the head stand in for branch contents that real hosts read from the
        // repository.
        var number = ++repo.LastNumber;
        var git = store.ReadGit(repo, head, @base);
        var pull = new Pull
        {
            Id = store.NextId(),
            Number = number,
            Title = title,
            Body = body,
            Head = head,
            Base = @base,
            Draft = draft,
            Author = author,
            HeadSha = git?.Sha ?? Store.FakeSha($"{repo.Path}:{head}:{number}"),
            Files = git?.Files ?? [new PullFile(head + ".txt", "added", "@@ -0,0 +1 @@\n+" + title)],
            Created = now,
            Updated = now,
        };
        repo.Pulls.Add(pull);
        repo.Updated = now;
        store.NewRun(repo, head, pull.HeadSha);
        return pull;
    }

    private static IResult WithPull(Store store, string id, long iid, Func<Repo, Pull, IResult> answer)
    {
        lock (store.Gate)
        {
            var repo = store.Repo(Decode(id));
            return repo.Pull(iid) is { } pull ? answer(repo, pull) : Message(404, "404 Not found");
        }
    }

    private static IResult WithRun(Store store, string id, long pid, Func<Repo, Run, IResult> answer)
    {
        lock (store.Gate)
        {
            var repo = store.Repo(Decode(id));
            return repo.Run(pid) is { } run ? answer(repo, run) : Message(404, "404 Not found");
        }
    }

    private static string StateName(Pull pull) => pull.State == "open" ? "opened" : pull.State;

    private static string StatusName(JobState state) => state == JobState.Running ? "running" : state.ToString().ToLowerInvariant();

    private static object NoteJson(Comment note) => new
    {
        id = note.Id,
        body = note.Body,
        author = new { username = note.Author },
        created_at = Iso(note.Created),
        system = false,
    };

    private static object PipelineJson(HttpContext c, Repo repo, Run run) => new
    {
        id = run.Id,
        status = StatusName(run.State),
        @ref = run.Branch,
        sha = run.Sha,
        web_url = $"{BaseUrl(c.Request)}/{repo.Path}/-/pipelines/{run.Id}",
        created_at = Iso(run.Created),
        updated_at = Iso(run.Updated),
    };

    private static object MergeRequestJson(HttpContext c, Repo repo, Pull pull) => new
    {
        id = pull.Id,
        iid = pull.Number,
        title = pull.Title,
        description = pull.Body,
        state = StateName(pull),
        draft = pull.Draft,
        author = new { username = pull.Author },
        source_branch = pull.Head,
        target_branch = pull.Base,
        sha = pull.HeadSha,
        web_url = $"{BaseUrl(c.Request)}/{repo.Path}/-/merge_requests/{pull.Number}",
        user_notes_count = pull.Comments.Count,
        created_at = Iso(pull.Created),
        updated_at = Iso(pull.Updated),
        merged_at = Iso(pull.MergedAt),
    };
}
