/*
 * Writes a commit report as text in the layout of git show: header lines, then the indented
 * message, then one change letter and path per file.
 */
using System.Linq;
using Graft.Application.Reports;

namespace Graft.Cli;

/// <summary>Human-readable Git commit output: metadata, the message indented four spaces, then one
/// line per commit-introduced change.</summary>
internal static class ShowTextFormatter
{
    public static void Write(TextWriter writer, ShowReport report)
    {
        ArgumentNullException.ThrowIfNull(writer); ArgumentNullException.ThrowIfNull(report);
        CommitDto commit = report.Commit;
        writer.WriteLine("commit " + commit.Hash);
        // Merge commits list each parent's first seven characters, and Math.Min keeps shorter ids
        // whole.
        if (commit.Parents.Count > 1)
            writer.WriteLine("Merge: " + string.Join(' ', commit.Parents.Select(p => p[..Math.Min(7, p.Length)])));
        writer.WriteLine($"Author: {commit.AuthorName} <{commit.AuthorEmail}>");
        writer.WriteLine("Date:   " + commit.AuthorDate);
        writer.WriteLine();
        // Trailing carriage returns are trimmed so CRLF messages print cleanly, and empty lines
        // stay unindented.
        foreach (string line in commit.Message.Split('\n'))
            writer.WriteLine(line.Length == 0 ? string.Empty : "    " + line.TrimEnd('\r'));
        writer.WriteLine();
        foreach (CommitFileDto file in report.Files)
        {
            // A rename shows the old and new paths joined by an arrow.
            string path = file.OldPath is null ? file.Path : file.OldPath + " -> " + file.Path;
            writer.WriteLine($"{Letter(file.Change)} {path}");
        }
    }

    /// <summary>
    /// Any change string not matched here maps to M.
    /// </summary>
    private static char Letter(string change) => change switch
    {
        "added" => 'A',
        "deleted" => 'D',
        "renamed" => 'R',
        "typeChanged" => 'T',
        _ => 'M'
    };
}
