/*
 * Defines what each git hosting service implements: user, repository, pull request, review,
 * comment, file and pipeline operations. Each one is asynchronous and cancellable, and wraps its
 * value in a HostingResult rather than returning it bare. A factory builds a provider from a kind
 * and a server URL, so one kind can serve several instances. Pipeline calls chain together: runs
 * listed for a branch feed ListJobsAsync, and a run with one of its jobs feeds GetJobLogAsync.
 */
using Graft.Hosting.Accounts;
using Graft.Hosting.Remotes;

namespace Graft.Hosting.Providers;

// One git hosting service, e.g. github.com or a gitlab instance. Every operation takes the
// account's token explicitly.
public interface IHostingProvider
{
    /// <summary>
    /// Together with ServerUrl this identifies the service, and it is the same pair that the
    /// factory's Create takes.
    /// </summary>
    HostingProviderKind Kind { get; }

    string ServerUrl { get; }

    /// <summary>
    /// Asks the host which user owns the given token.
    /// </summary>
    Task<HostingResult<HostingUser>> GetCurrentUserAsync(
        string token,
        CancellationToken cancellationToken);

    // The avatar of the author of the given commit; null when the host knows none.
    Task<HostingResult<string?>> GetAuthorAvatarUrlAsync(
        string token,
        RemoteRepositoryRef repository,
        string commitSha,
        string authorEmail,
        CancellationToken cancellationToken);

    Task<HostingResult<IReadOnlyList<HostedRepository>>> ListRepositoriesAsync(
        string token,
        CancellationToken cancellationToken);

    Task<HostingResult<IReadOnlyList<PullRequestInfo>>> ListPullRequestsAsync(
        string token,
        RemoteRepositoryRef repository,
        CancellationToken cancellationToken);

    /// <summary>
    /// Pull requests are addressed by their number within the repository, as in the other
    /// per-pull-request calls below.
    /// </summary>
    Task<HostingResult<PullRequestInfo>> GetPullRequestAsync(
        string token,
        RemoteRepositoryRef repository,
        long number,
        CancellationToken cancellationToken);

    Task<HostingResult<PullRequestInfo>> CreatePullRequestAsync(
        string token,
        RemoteRepositoryRef repository,
        CreatePullRequestRequest request,
        CancellationToken cancellationToken);

    /// <summary>
    /// The branch is required, but commitSha is nullable, so callers may ask for runs without
    /// naming a commit.
    /// </summary>
    Task<HostingResult<IReadOnlyList<PipelineRunInfo>>> ListPipelineRunsAsync(
        string token,
        RemoteRepositoryRef repository,
        string branch,
        string? commitSha,
        CancellationToken cancellationToken);

    /// <summary>
    /// Takes the whole PullRequestInfo rather than a number, so an implementation can use fields it
    /// already carries instead of fetching the pull request again.
    /// </summary>
    Task<HostingResult<ChecksSummary>> GetChecksAsync(
        string token,
        RemoteRepositoryRef repository,
        PullRequestInfo pullRequest,
        CancellationToken cancellationToken);

    Task<HostingResult<PullRequestReviews>> GetReviewsAsync(
        string token,
        RemoteRepositoryRef repository,
        long number,
        CancellationToken cancellationToken);

    Task<HostingResult<IReadOnlyList<PullRequestComment>>> ListCommentsAsync(
        string token,
        RemoteRepositoryRef repository,
        long number,
        CancellationToken cancellationToken);

    Task<HostingResult<PullRequestComment>> AddCommentAsync(
        string token,
        RemoteRepositoryRef repository,
        long number,
        string body,
        CancellationToken cancellationToken);

    Task<HostingResult<IReadOnlyList<PullRequestFile>>> ListFilesAsync(
        string token,
        RemoteRepositoryRef repository,
        long number,
        CancellationToken cancellationToken);

    /// <summary>
    /// The run is a PipelineRunInfo like those ListPipelineRunsAsync returns, and each job returned
    /// here can be passed on to GetJobLogAsync.
    /// </summary>
    Task<HostingResult<IReadOnlyList<PipelineJob>>> ListJobsAsync(
        string token,
        RemoteRepositoryRef repository,
        PipelineRunInfo run,
        CancellationToken cancellationToken);

    /// <summary>
    /// The log needs both the run and the job, and it comes back whole as a single string.
    /// </summary>
    Task<HostingResult<string>> GetJobLogAsync(
        string token,
        RemoteRepositoryRef repository,
        PipelineRunInfo run,
        PipelineJob job,
        CancellationToken cancellationToken);

    Task<HostingResult<bool>> RerunAsync(
        string token,
        RemoteRepositoryRef repository,
        PipelineRunInfo run,
        bool failedOnly,
        CancellationToken cancellationToken);

    Task<HostingResult<bool>> CancelAsync(
        string token,
        RemoteRepositoryRef repository,
        PipelineRunInfo run,
        CancellationToken cancellationToken);

    /// <summary>
    /// Merges by number alone, and no merge method or message is passed.
    /// </summary>
    Task<HostingResult<bool>> MergePullRequestAsync(
        string token,
        RemoteRepositoryRef repository,
        long number,
        CancellationToken cancellationToken);
}

// Resolves a provider for a hosting account.
public interface IHostingProviderFactory
{
    /// <summary>
    /// Takes no token, so a provider is built before any credentials exist, and the token enters
    /// later on each call.
    /// </summary>
    IHostingProvider Create(HostingProviderKind kind, string serverUrl);
}
