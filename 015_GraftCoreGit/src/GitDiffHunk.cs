namespace Graft.Core.Git;

/// <summary>
/// One hunk of a unified diff: its <c>@@</c> ranges, the section text git shows after them, and its
/// lines.
/// </summary>
public sealed record GitDiffHunk(
    int OldStart,
    int OldCount,
    int NewStart,
    int NewCount,
    string Section,
    IReadOnlyList<GitDiffLine> Lines);

/// <summary>
/// One line of a hunk, without its prefix and line ending. A removed line has only an old number,
/// an added line only a new one, a context line both.
/// </summary>
public sealed record GitDiffLine(GitDiffLineKind Kind, string Text, int? OldLineNumber, int? NewLineNumber)
{
    /// <summary>The line ended in CRLF; the carriage return is not part of <see cref="Text"/>.</summary>
    public bool HasCarriageReturn { get; init; }

    /// <summary>The line is the last of its side and has no newline (git's <c>\ No newline at end of file</c>).</summary>
    public bool NoNewlineAtEndOfFile { get; init; }
}
