namespace Graft.Core.Git;

/// <summary>One revision that changed a path.</summary>
public sealed record GitPathRevision(
    string Hash,
    string? FirstParent,
    string AuthorName,
    DateTimeOffset AuthorDate,
    string Subject,
    string Path,
    string? OldPath);
