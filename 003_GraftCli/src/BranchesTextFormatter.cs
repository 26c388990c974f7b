/*
 * Renders a branches report as one line per branch, in the style of git branch -vv: a star marks
 * the current branch, followed by the name and abbreviated commit. The upstream-gone text takes
 * precedence over an upstream arrow, and ahead/behind counts follow the arrow only when both are
 * present.
 */
using Graft.Core.Text;

using Graft.Application.Reports;

namespace Graft.Cli;

using I18n = Graft.Core.Text.Texts;

/// <summary>Formats <see cref="BranchesReport"/> for terminal output.</summary>
internal static class BranchesTextFormatter
{
    private const int ShortHash = 7;

    /// <summary>Writes the human-readable, <c>git branch -vv</c>-style table.</summary>
    public static void Write(TextWriter output, BranchesReport report)
    {
        // With no branches, the current branch name is still shown if one is set; otherwise a
        // fallback line is shown.
        if (report.Branches.Count == 0)
        {
            output.WriteLine(report.Current == null ? I18n.Get("Cli.BranchesTextFormatter.183")
                : "* " + report.Current + I18n.Get("Cli.BranchesTextFormatter.184"));
            return;
        }

        foreach (BranchDto branch in report.Branches)
        {
            string line = $"{(branch.IsCurrent ? "*" : " ")} {branch.Name} {Short(branch.Commit)}";
            if (branch.UpstreamGone)
            {
                line += I18n.Get("Cli.BranchesTextFormatter.186");
            }
            else if (branch.Upstream != null)
            {
                line += " → " + branch.Upstream;
                if (branch.Ahead is { } ahead && branch.Behind is { } behind)
                {
                    line += I18n.FormatInvariant("Cli.BranchesTextFormatter.185", ahead, behind);
                }
            }

            output.WriteLine(line);
        }
    }

    /// <summary>
    /// Hashes of seven characters or fewer come back whole; a 40-character hash becomes its first
    /// seven characters.
    /// </summary>
    private static string Short(string hash)
        => hash.Length <= ShortHash ? hash : hash[..ShortHash];
}
