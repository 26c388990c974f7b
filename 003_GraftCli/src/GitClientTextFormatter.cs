/*
 * Renders Git report objects as plain text lines on a caller-supplied TextWriter, with one static
 * method per report kind. Each method writes straight to the writer as it walks the report, so
 * lines appear in the order the report lists them. Hashes are cut to seven characters by one
 * shared helper. Fixed sentences come from keyed Texts lookups, not inline strings.
 */
using Graft.Application.Reports;
using Graft.Core.Git;

namespace Graft.Cli;

internal static class GitClientTextFormatter
{
    private const int ShortHash = 7;
    public static void WriteStashes(
        TextWriter output,
        IReadOnlyList<GitStashEntry> entries)
    {
        foreach (var entry in entries)
            output.WriteLine(
                $"{entry.Selector}: {entry.Message}" +
                (entry.Branch is null
                    ? string.Empty
                    : $" ({entry.Branch})"));
    }

    public static void WriteStash(
        TextWriter output,
        StashShowReport report)
    {
        output.WriteLine(
            $"{report.Stash.Selector}: {report.Stash.Message}");
        foreach (var item in report.Files)
        {
            // Maps change names to one-letter codes; any name not listed falls through to M.
            var marker = item.Change switch
            {
                "added" => "A",
                "deleted" => "D",
                "renamed" => "R",
                "typeChanged" => "T",
                _ => "M"
            };
            // A set OldPath marks a move, shown as "old -> new".
            var path = item.OldPath is null
                ? item.Path
                : $"{item.OldPath} -> {item.Path}";
            output.WriteLine(
                $"{marker} {path}" +
                (item.IsUntracked
                    ? Graft.Core.Text.Texts.Get("Cli.Client.Untracked")
                    : string.Empty));
        }
    }

    public static void WriteTags(
        TextWriter output,
        IReadOnlyList<GitTagInfo> tags)
    {
        foreach (var tag in tags)
        {
            // Keeps only the first line of a tag message; a null message leaves no trailing tab
            // column at all.
            var summary = tag.Message?.Split('\n')[0];
            output.WriteLine(
                $"{tag.Name}\t{Short(tag.TargetHash)}" +
                $"\t{(tag.IsAnnotated ? "annotated" : "lightweight")}" +
                $"{(summary is null ? string.Empty : "\t" + summary)}");
        }
    }

    public static void WriteReflog(
        TextWriter output,
        ReflogReport report)
    {
        foreach (var item in report.Entries)
            output.WriteLine(
                $"{item.Selector} {Short(item.Hash)} {item.Date} " +
                $"{item.Message}");
    }

    public static void WriteUndo(
        TextWriter output,
        UndoReport report)
    {
        // Without a branch there is no ref move to describe, so only the message is written.
        if (report.Branch is null)
        {
            output.WriteLine(report.Message);
            return;
        }

        // Applied picks the wording for an undo already done over a preview of one.
        output.WriteLine(report.Applied
            ? Graft.Core.Text.Texts.Format(
                "Cli.Client.Undone",
                report.UndoneOperation)
            : Graft.Core.Text.Texts.Format(
                "Cli.Client.WillUndo",
                report.UndoneOperation));
        output.WriteLine(
            Graft.Core.Text.Texts.Format(
                "Cli.ClientTextFormatter.131",
                report.Branch,
                Short(report.From),
                Short(report.To),
                report.Mode));
    }

    public static void WriteBlame(
        TextWriter output,
        BlameReport report)
    {
        // Uncommitted lines show seven zeros where a hash would be. The date slice takes the first
        // ten characters and throws ArgumentOutOfRangeException on a shorter string. The line
        // number is right-aligned in four columns, so 7 prints as "   7".
        foreach (var line in report.Lines)
            output.WriteLine(
                $"{(line.IsUncommitted ? "0000000" : Short(line.Hash))} " +
                $"({line.AuthorName} {line.AuthorDate[..10]}) " +
                $"{line.Line,4}) {line.Content}");
        if (report.Truncated)
            output.WriteLine(Graft.Core.Text.Texts.Get(
                "Cli.ClientTextFormatter.132"));
    }

    public static void WriteLog(
        TextWriter output,
        LogReport report)
    {
        foreach (var commit in report.Commits)
            output.WriteLine(
                $"{Short(commit.Hash)} {commit.AuthorDate[..10]} " +
                $"{commit.AuthorName}: {commit.Subject}");
        // NextSkip is passed into the hint so the next page can be requested.
        if (report.HasMore)
            output.WriteLine(Graft.Core.Text.Texts.Format(
                "Cli.ClientTextFormatter.133",
                report.NextSkip));
    }

    /// <summary>
    /// A 40-character hash becomes its first seven characters; shorter hashes are returned
    /// unchanged, so the slice never runs out of range.
    /// </summary>
    private static string Short(string hash) =>
        hash.Length <= ShortHash ? hash : hash[..ShortHash];
}
