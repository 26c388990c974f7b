namespace Graft.Application.Reports;

/// <summary>
/// One blamed line in <see cref="BlameReport"/>. Lines owned by the
/// all-zero uncommitted oid populate the working-tree shape: an empty
/// <see cref="OriginalPath"/> marks the uncommitted-changes marker.
/// </summary>
public sealed record BlameLineDto(
    int Line,
    string Hash,
    int OriginalLine,
    string OriginalPath,
    string AuthorName,
    string AuthorEmail,
    string AuthorDate,
    string Summary,
    string Content,
    bool IsUncommitted)
{
    /// <summary>1-based line in the queried revision.</summary>
    public int Line { get; init; } = Line;

    /// <summary>
    /// Full 40-char commit oid that owns the line. Byte-identical to
    /// <c>graft inspect commit.CommitId</c> for committed lines; the
    /// all-zero uncommitted oid for uncommitted lines.
    /// </summary>
    public string Hash { get; init; } = Hash;

    /// <summary>1-based line in the owning commit.</summary>
    public int OriginalLine { get; init; } = OriginalLine;

    /// <summary>
    /// Path the owning commit's version of the file occupies. Empty for
    /// uncommitted lines.
    /// </summary>
    public string OriginalPath { get; init; } = OriginalPath;

    /// <summary>
    /// The HEAD user's name on working-tree (uncommitted) lines; the
    /// commit author's name on committed lines.
    /// </summary>
    public string AuthorName { get; init; } = AuthorName;

    /// <summary>
    /// The HEAD user's email on working-tree (uncommitted) lines; the
    /// commit author's email on committed lines.
    /// </summary>
    public string AuthorEmail { get; init; } = AuthorEmail;

    /// <summary>
    /// Author date as raw Unix timestamp text (<c>&lt;number&gt;
    /// &lt;sign&gt;&lt;HHMM&gt;</c>); the current time on uncommitted
    /// lines. Presentation renders it in local user style.
    /// </summary>
    public string AuthorDate { get; init; } = AuthorDate;

    /// <summary>One-line commit subject; empty on uncommitted lines.</summary>
    public string Summary { get; init; } = Summary;

    /// <summary>
    /// Line content without the trailing linefeed — the same text
    /// <c>graft cat &lt;rev&gt;:&lt;path&gt;</c> emits.
    /// </summary>
    public string Content { get; init; } = Content;

    /// <summary>True when the line is owned by the uncommitted-content sentinel.</summary>
    public bool IsUncommitted { get; init; } = IsUncommitted;
}
