namespace Graft.Core.Git;

/// <summary>A commit, as printed by <c>git log</c> with the marked
/// format produced by <see cref="GitCommitReader"/> (the NUL- and
/// record-separated format).</summary>
/// <param name="Parents">One hash for a normal commit, two or more
/// for a merge, none for a root commit.</param>
/// <param name="AuthorDate">The author's time with the author's own
/// offset — what the detail view shows, so the date stays the one
/// the author wrote.</param>
/// <param name="Refs">Refs pointing at this commit.</param>
public sealed record GitCommitInfo(
    string Hash,
    IReadOnlyList<string> Parents,
    string AuthorName,
    string AuthorEmail,
    DateTimeOffset AuthorDate,
    string Subject,
    string Message,
    IReadOnlyList<GitRefLabel> Refs)
{
    /// <summary>The committer, when it differs from the author — a
    /// rebase or an amend keeps the original author and stamps
    /// itself as the committer.</summary>
    public string CommitterName { get; init; } = string.Empty;

    /// <summary>
    /// Empty unless set; HasSeparateCommitter treats an empty CommitterName as no separate
    /// committer.
    /// </summary>
    public string CommitterEmail { get; init; } = string.Empty;
    /// <summary>
    /// Null when no commit date was set.
    /// </summary>
    public DateTimeOffset? CommitDate { get; init; }

    /// <summary>Whether the committer is recorded as someone other
    /// than the author, which is what the committer fields are for
    /// (<c>Pretty-Formats</c>).</summary>
    public bool HasSeparateCommitter =>
        CommitterName.Length > 0
        && (!string.Equals(CommitterEmail, AuthorEmail, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(CommitterName, AuthorName, StringComparison.Ordinal));
}
