/*
 * Turns one git blame line into display strings for a blame row: author, short hash and relative
 * date are filled only on a block's first line, so the block's later lines stay blank, and the
 * odd-block flag lets the view alternate shading.
 */
using System.Globalization;
using Graft.Core.Git;

namespace Graft.Gui.ViewModels;

public sealed class BlameLineItem
{
    public BlameLineItem(GitBlameLine line, bool startsBlock, bool isOddBlock)
    {
        Number = line.LineNumber.ToString(CultureInfo.InvariantCulture);
        Content = line.Content;
        // Uncommitted lines show "—" instead of an author and get no hash or date.
        Author = startsBlock ? line.IsUncommitted ? "—" : line.AuthorName : string.Empty;
        // Keeps at most 8 characters, so a hash shorter than 8 is shown whole rather than
        // throwing.
        ShortHash = startsBlock && !line.IsUncommitted ? line.Hash[..Math.Min(8, line.Hash.Length)] : string.Empty;
        DateText = startsBlock && !line.IsUncommitted ? RelativeDate.ForList(line.AuthorDate, DateTimeOffset.Now) : string.Empty;
        Summary = line.Summary;
        StartsBlock = startsBlock;
        IsOddBlock = isOddBlock;
    }

    public string Number { get; }

    public string Content { get; }

    public string Author { get; }

    public string ShortHash { get; }

    public string DateText { get; }

    /// <summary>The commit message of the block, on the block's first line.</summary>
    public string Summary { get; }

    public bool StartsBlock { get; }

    public bool IsOddBlock { get; }
}
