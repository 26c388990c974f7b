/*
 * Selects the commits a history query should include: author, message search, a date range and
 * paths. Follow tracks a single file across renames.
 */
namespace Graft.Core.Git;

public sealed record GitHistoryFilter(
    string? Author = null,
    string? Grep = null,
    DateTimeOffset? Since = null,
    DateTimeOffset? Until = null,
    IReadOnlyList<string>? Paths = null,
    bool Follow = false)
{
    public static GitHistoryFilter None { get; } = new();

    /// <summary>Following renames needs exactly one path (Git's own restriction).</summary>
    public static GitHistoryFilter FileHistory(string path) => new(Paths: new[] { path }, Follow: true);
}
