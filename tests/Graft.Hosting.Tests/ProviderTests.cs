/*
 * Runs the GitHub and GitLab providers through the same scenarios against the fixture server.
 * These cover the pull request lifecycle, pipeline list, rerun and cancel, and how error answers
 * turn into failure kinds. Each test makes a fresh repository with ServerFixture.NewRepository, so
 * tests that share the "server" collection do not see each other's pull requests or runs. The
 * rate-limit test calls HostingHttpClient.MapError directly on built responses, with no server.
 */
using Graft.Hosting.Accounts;
using Graft.Hosting.Providers;

namespace Graft.Hosting.Tests;

/// <summary>The GitHub and GitLab providers against the stand-in server.</summary>
[Collection("server")]
public sealed class ProviderTests(ServerFixture server)
{
    /// <summary>
    /// The server reports this token as user alice.
    /// </summary>
    private const string Token = "alice-1";
    private static readonly CancellationToken None = CancellationToken.None;

    [Theory]
    [InlineData(HostingProviderKind.GitHub)]
    [InlineData(HostingProviderKind.GitLab)]
    public async Task PullRequestIsCreatedListedCommentedAndMerged(HostingProviderKind kind)
    {
        var provider = server.Provider(kind);
        // GitLab gets a nested group owner, while GitHub gets a single-segment owner, because
        // GitHub refuses nested owners.
        var repo = ServerFixture.NewRepository(kind == HostingProviderKind.GitLab ? "group/sub" : "team");

        var me = await provider.GetCurrentUserAsync(Token, None);
        Assert.Equal("alice", me.Value!.Login);

        // Opened as a draft; the listed copy must report IsDraft true along with the same
        // branches, author and description.
        var created = await provider.CreatePullRequestAsync(Token, repo, new CreatePullRequestRequest("Add feature", "Why", "feature/x", "main", Draft: true), None);
        Assert.True(created.IsSuccess, created.Failure?.Message);
        var listed = Assert.Single((await provider.ListPullRequestsAsync(Token, repo, None)).Value!);
        Assert.Equal((created.Value!.Number, true, "feature/x", "main", "alice", PullRequestState.Open),
            (listed.Number, listed.IsDraft, listed.SourceBranch, listed.TargetBranch, listed.Author, listed.State));
        Assert.Equal("Why", listed.Description);

        Assert.True((await provider.AddCommentAsync(Token, repo, listed.Number, "Looks good", None)).IsSuccess);
        var comment = Assert.Single((await provider.ListCommentsAsync(Token, repo, listed.Number, None)).Value!);
        Assert.Equal(("alice", "Looks good"), (comment.Author, comment.Body));

        // For this branch the server reports one added file, feature/x.txt, with one added line.
        var file = Assert.Single((await provider.ListFilesAsync(Token, repo, listed.Number, None)).Value!);
        Assert.Equal(("feature/x.txt", PullRequestFileChange.Added, 1), (file.Path, file.Change, file.Additions));

        // The checks for this pull request must count one passed, one failed and none running.
        var checks = (await provider.GetChecksAsync(Token, repo, listed, None)).Value!;
        Assert.Equal((1, 1, 0), (checks.Passed, checks.Failed, checks.Running));

        var repositories = (await provider.ListRepositoriesAsync(Token, None)).Value!;
        Assert.Contains(repositories, r => r.FullName == repo.Path);

        // After the merge, the pull request reads as Merged and is gone from the open list. A
        // second merge comes back as a plain Http failure with status 405, not a dedicated kind.
        Assert.True((await provider.MergePullRequestAsync(Token, repo, listed.Number, None)).IsSuccess);
        Assert.Equal(PullRequestState.Merged, (await provider.GetPullRequestAsync(Token, repo, listed.Number, None)).Value!.State);
        Assert.Empty((await provider.ListPullRequestsAsync(Token, repo, None)).Value!);
        var again = await provider.MergePullRequestAsync(Token, repo, listed.Number, None);
        Assert.Equal((HostingFailureKind.Http, 405), (again.Failure!.Kind, again.Failure.StatusCode));
    }

    [Theory]
    [InlineData(HostingProviderKind.GitHub)]
    [InlineData(HostingProviderKind.GitLab)]
    public async Task PipelineRunIsListedRerunAndCancelled(HostingProviderKind kind)
    {
        var provider = server.Provider(kind);
        var repo = ServerFixture.NewRepository();
        // The pull request's HeadSha is used next to filter pipeline runs to that commit.
        var pull = (await provider.CreatePullRequestAsync(Token, repo, new CreatePullRequestRequest("CI", "", "ci/branch", "main"), None)).Value!;

        // The single run for the branch and head commit has failed: build succeeded and test
        // failed.
        var run = Assert.Single((await provider.ListPipelineRunsAsync(Token, repo, "ci/branch", pull.HeadSha, None)).Value!);
        Assert.Equal((PipelineStatus.Failed, pull.HeadSha), (run.Status, run.CommitSha));
        var jobs = (await provider.ListJobsAsync(Token, repo, run, None)).Value!;
        Assert.Equal(["build:Success", "test:Failed"], jobs.Select(j => $"{j.Name}:{j.Status}"));
        // jobs[1] is the failed test job, and its log must mention "test".
        Assert.Contains("test", (await provider.GetJobLogAsync(Token, repo, run, jobs[1], None)).Value);

        // Rerunning only the failed jobs puts the run back to Running; a null sha lists every run
        // on the branch, and so far there is still just one.
        Assert.True((await provider.RerunAsync(Token, repo, run, failedOnly: true, None)).IsSuccess);
        run = (await provider.ListPipelineRunsAsync(Token, repo, "ci/branch", null, None)).Value![0];
        Assert.Equal(PipelineStatus.Running, run.Status);
        // Asking for a rerun while the run is still running is refused as Forbidden.
        var busy = await provider.RerunAsync(Token, repo, run, failedOnly: true, None);
        Assert.Equal(HostingFailureKind.Forbidden, busy.Failure?.Kind);

        Assert.True((await provider.CancelAsync(Token, repo, run, None)).IsSuccess);
        Assert.Equal(PipelineStatus.Canceled, (await provider.ListPipelineRunsAsync(Token, repo, "ci/branch", null, None)).Value![0].Status);

        // A full rerun: GitHub starts every job of the run again, GitLab starts a new pipeline.
        Assert.True((await provider.RerunAsync(Token, repo, run, failedOnly: false, None)).IsSuccess);
        var runs = (await provider.ListPipelineRunsAsync(Token, repo, "ci/branch", null, None)).Value!;
        Assert.Equal(kind == HostingProviderKind.GitHub ? 1 : 2, runs.Count);
        if (kind == HostingProviderKind.GitHub)
        {
            // On GitHub the same run was started again, so it can be cancelled once. A second
            // cancel gives an Http failure with status 409.
            var cancelled = await provider.CancelAsync(Token, repo, run, None);
            Assert.True(cancelled.IsSuccess);
            var done = await provider.CancelAsync(Token, repo, run, None);
            Assert.Equal((HostingFailureKind.Http, 409), (done.Failure!.Kind, done.Failure.StatusCode));
        }
    }

    [Theory]
    [InlineData(HostingProviderKind.GitHub)]
    [InlineData(HostingProviderKind.GitLab)]
    public async Task ServerAnswersMapToFailureKinds(HostingProviderKind kind)
    {
        var provider = server.Provider(kind);
        // A rejected token maps to Unauthorized and keeps the 401 status code.
        var rejected = await provider.GetCurrentUserAsync("bad-token", None);
        Assert.Equal((HostingFailureKind.Unauthorized, 401), (rejected.Failure!.Kind, rejected.Failure.StatusCode));
        // Pull request 999 does not exist in a new repository, so the answer maps to NotFound.
        var missing = await provider.GetPullRequestAsync(Token, ServerFixture.NewRepository(), 999, None);
        Assert.Equal(HostingFailureKind.NotFound, missing.Failure!.Kind);
    }

    [Fact]
    public async Task GitHubRefusesANestedOwnerWithoutARequest()
    {
        // A two-segment owner on GitHub fails as InvalidInput.
        var result = await server.Provider(HostingProviderKind.GitHub).ListPullRequestsAsync(Token, ServerFixture.NewRepository("group/sub"), None);
        Assert.Equal(HostingFailureKind.InvalidInput, result.Failure!.Kind);
    }

    [Fact]
    public void RateLimitAnswersAreToldApartFromForbidden()
    {
        // A 403 carrying rate-limit headers is built by hand and passed straight to MapError.
        using var limited = new HttpResponseMessage(System.Net.HttpStatusCode.Forbidden);
        limited.Headers.Add("X-RateLimit-Remaining", "0");
        // Remaining 0 with a reset 60 seconds ahead must read as RateLimited. The reset is in
        // whole Unix seconds and some time passes before mapping, so RetryAfter is checked within
        // 50–61 seconds rather than exactly 60.
        limited.Headers.Add("X-RateLimit-Reset", DateTimeOffset.UtcNow.AddSeconds(60).ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture));
        var failure = HostingHttpClient.MapError(limited, "{}");
        Assert.Equal(HostingFailureKind.RateLimited, failure.Kind);
        Assert.InRange(failure.RetryAfter!.Value.TotalSeconds, 50, 61);

        using var forbidden = new HttpResponseMessage(System.Net.HttpStatusCode.Forbidden);
        // A 403 without rate-limit headers stays Forbidden. The message must end with the JSON
        // error.message text.
        var plain = HostingHttpClient.MapError(forbidden, """{"error":{"message":"no access"}}""");
        Assert.Equal(HostingFailureKind.Forbidden, plain.Kind);
        Assert.EndsWith(": no access", plain.Message);
    }
}
