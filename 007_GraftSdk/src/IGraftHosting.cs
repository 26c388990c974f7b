/*
 * Declares asynchronous pull-request operations; each result is a HostingAnswer holding a value or
 * an error message, and opening returns the number later calls use.
 */
namespace Graft.Sdk;

public interface IGraftHosting
{
    Task<HostingAnswer<PullRequestLink>> OpenPullRequestAsync(string workTreePath, string branch,
        string title, string body, CancellationToken cancellationToken = default);

    Task<HostingAnswer<PullRequestStatus>> GetPullRequestAsync(long number, CancellationToken cancellationToken = default);

    Task<HostingAnswer<bool>> RerunChecksAsync(long number, CancellationToken cancellationToken = default);

    Task<HostingAnswer<bool>> MergePullRequestAsync(long number, CancellationToken cancellationToken = default);
}

public sealed record PullRequestLink(long Number, string Url);

public enum PullRequestPhase
{
    Open,
    Merged,
    Closed,
}

public sealed record PullRequestStatus(long Number, string Url, PullRequestPhase Phase,
    int ChecksPassed, int ChecksFailed, int ChecksRunning)
{
    /// <summary>
    /// Sums all three counters, so 0 passed, 0 failed and 2 running still counts as having checks.
    /// </summary>
    public bool HasChecks => ChecksPassed + ChecksFailed + ChecksRunning > 0;
}

public sealed record HostingAnswer<T>(T? Value, string? Error = null)
{
    /// <summary>
    /// Only a null Error marks success, whatever Value holds.
    /// </summary>
    public bool IsOk => Error is null;
}
