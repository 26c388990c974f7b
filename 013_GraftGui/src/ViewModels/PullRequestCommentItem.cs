using Graft.Hosting.Providers;

namespace Graft.Gui.ViewModels;

/// <summary>
/// One line of the comment history: who, when, and where it is a comment on a file.
/// </summary>
public sealed class PullRequestCommentItem
{
    public PullRequestCommentItem(PullRequestComment comment, DateTimeOffset now)
    {
        Comment = comment;
        DateText = comment.Created is { } created ? RelativeDate.ForList(created, now) : string.Empty;
        // Path with line, path alone, or null when there is no path; a line without a path is
        // dropped.
        Location = comment.Path is null ? null : comment.Line is { } line ? $"{comment.Path}:{line}" : comment.Path;
    }

    public PullRequestComment Comment { get; }

    public string Author => Comment.Author ?? "?";

    /// <summary>
    /// Author is "?" when unknown, so there is always a first character unless the name itself is
    /// empty.
    /// </summary>
    public string Initial => Author[..1].ToUpperInvariant();

    public string Body => Comment.Body;

    public string DateText { get; }

    /// <summary>The file, and the line of it when there is one: <c>null</c> for a comment on the pull request as a whole.</summary>
    public string? Location { get; }

    public bool IsInline => Location is not null;
}
