namespace Graft.Core.Git;

/// <summary>
/// One line of blame output: the commit that last introduced the line
/// (<c>Hash</c>, an all-zero value meaning not-yet-committed), the line's original number and file in
/// that commit, the original author's name/email and time, the commit <c>Summary</c>, and the line's
/// <c>Content</c>. <c>IsUncommitted</c> is true for the all-zero case.
/// </summary>
public sealed record GitBlameLine(
    int LineNumber,
    string Hash,
    int OriginalLine,
    string OriginalPath,
    string AuthorName,
    string AuthorEmail,
    DateTimeOffset AuthorDate,
    string Summary,
    string Content)
{
    /// <summary>True when the line isn't committed yet (zero hash).</summary>
    public bool IsUncommitted => Hash.AsSpan().IndexOfAnyExcept('0') < 0;
}
