namespace Graft.Hosting.Providers;

/// <summary>
/// The JSON bodies the providers send. Property names become snake_case through
/// <see cref="HostingJsonContext"/>, which is the form each service's API takes.
/// </summary>
internal static class HostingRequestBodies
{
    /// <summary>GitHub <c>POST /repos/{owner}/{repo}/pulls</c>.</summary>
    public sealed record GitHubPull(string Title, string Body, string Head, string Base, bool Draft);

    /// <summary>GitLab <c>POST /projects/{id}/merge_requests</c>; a draft is a title prefix there.</summary>
    public sealed record GitLabMergeRequest(string Title, string Description, string SourceBranch, string TargetBranch);

    /// <summary>Bitbucket <c>POST /repositories/{workspace}/{repo}/pullrequests</c>.</summary>
    public sealed record BitbucketPull(string Title, string Description, BitbucketEnd Source, BitbucketEnd Destination, bool Draft);

    public sealed record BitbucketEnd(BitbucketBranch Branch);

    public sealed record BitbucketBranch(string Name);

    /// <summary>Bitbucket <c>POST /repositories/{workspace}/{repo}/pipelines/</c>.</summary>
    public sealed record BitbucketPipelineRun(BitbucketPipelineTarget Target);

    public sealed record BitbucketPipelineTarget(string Type, string RefType, string RefName);

    /// <summary>A GitHub issue comment; GitLab notes take the same <c>{"body"}</c> shape.</summary>
    public sealed record GitHubComment(string Body);

    public sealed record BitbucketComment(BitbucketContent Content);

    public sealed record BitbucketContent(string Raw);
}
