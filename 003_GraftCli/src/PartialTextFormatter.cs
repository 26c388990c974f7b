/*
 * Prints a patch source's hunks under a staged or work-tree header, numbering hunks and body lines
 * from 1 so they match the numbers --hunk and --lines accept.
 */
using System.Globalization;
using Graft.Application.Reports;
using Graft.Core.Text;

namespace Graft.Cli;

/// <summary>Lists a <see cref="PatchSourceReport"/>'s hunks, numbered, with their body lines — the menu <c>graft stage &lt;path&gt; --hunk 2</c> picks from.</summary>
internal static class PartialTextFormatter
{
    public static void Write(TextWriter output, PatchSourceReport report)
    {
        output.WriteLine(Texts.Format(report.Staged ? "Cli.Partial.Staged" : "Cli.Partial.WorkTree", report.Path));
        for (int index = 0; index < report.Hunks.Count; index++)
        {
            HunkDto hunk = report.Hunks[index];
            // The hunk number is index + 1; TrimEnd drops any trailing whitespace from the
            // formatted header.
            output.WriteLine(Texts.FormatInvariant("Cli.PartialTextFormatter.156", index + 1, hunk.OldStart, hunk.OldCount, hunk.NewStart, hunk.NewCount, hunk.Section).TrimEnd());
            for (int line = 0; line < hunk.Lines.Count; line++)
            {
                HunkLineDto body = hunk.Lines[line];
                char sigil = body.Kind switch
                {
                    "added" => '+',
                    "removed" => '-',
                    _ => ' ',
                };
                // The line number is right-aligned in four columns, then '+' for added, '-' for
                // removed and a space for any other kind.
                output.WriteLine(string.Create(CultureInfo.InvariantCulture, $"{line + 1,4} {sigil}{body.Text}"));
            }
        }
    }
}
