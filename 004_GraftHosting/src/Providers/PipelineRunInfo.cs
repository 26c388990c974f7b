namespace Graft.Hosting.Providers;

/// <summary>
/// One job within a provider's continuous-integration pipeline.
/// </summary>
public sealed record PipelineJob(string Id, string Name, string Stage, PipelineStatus Status, TimeSpan? Duration, string? Url);

/// <summary>
/// One provider CI pipeline (GitHub Actions run, GitLab pipeline or Bitbucket build).
/// </summary>
public sealed record PipelineRunInfo(
    string Id,
    string Name,
    PipelineStatus Status,
    string? Branch,
    string? CommitSha,
    string? Url,
    DateTimeOffset? StartedAt = null,
    TimeSpan? Duration = null);
