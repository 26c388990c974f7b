namespace Graft.Hosting.Providers;

/// <summary>A changed file within a pull request.</summary>
/// <param name="Path">Current file path.</param>
/// <param name="OldPath">Previous file path (for renames).</param>
/// <param name="Change">Type of change.</param>
/// <param name="Additions">Number of lines added.</param>
/// <param name="Deletions">Number of lines deleted.</param>
/// <param name="Patch">Unified diff patch text.</param>
public sealed record PullRequestFile(
    string Path,
    string? OldPath,
    PullRequestFileChange Change,
    int? Additions,
    int? Deletions,
    string? Patch);

/// <summary>Summary of pull request reviews.</summary>
/// <param name="Approvals">Number of approvals.</param>
/// <param name="ChangesRequested">Whether changes were requested.</param>
public sealed record PullRequestReviews(int Approvals, bool ChangesRequested);

/// <summary>A pull request summary.</summary>
/// <param name="Number">Pull request number.</param>
/// <param name="Title">Pull request title.</param>
/// <param name="State">Current state (open, draft, merged, closed).</param>
/// <param name="IsDraft">Whether this is a draft pull request.</param>
/// <param name="Author">Author name.</param>
/// <param name="SourceBranch">Source branch name.</param>
/// <param name="TargetBranch">Target branch name.</param>
/// <param name="Url">URL to the pull request web page.</param>
/// <param name="UpdatedAt">Last updated timestamp, or null.</param>
/// <param name="HeadSha">Head commit SHA, or null.</param>
/// <param name="CommentCount">Number of comments, or null.</param>
/// <param name="Description">Pull request description/body text, stripped of markdown. Null if empty.</param>
public sealed record PullRequestInfo(
    long Number,
    string Title,
    PullRequestState State,
    bool IsDraft,
    string Author,
    string SourceBranch,
    string TargetBranch,
    string Url,
    DateTimeOffset? UpdatedAt = null,
    string? HeadSha = null,
    int? CommentCount = null,
    string? Description = null);
