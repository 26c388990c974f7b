namespace Graft.Hosting.Providers;

/// <summary>A comment on a pull/merge request — an inline file comment when Path is set, otherwise a general conversation comment.</summary>
public sealed record PullRequestComment(string Author, string Body, DateTimeOffset? Created, string? Path = null, int? Line = null);
