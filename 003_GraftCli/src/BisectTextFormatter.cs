/*
 * Writes a bisect report as terminal text, choosing a layout from the session state. With no
 * bisect in progress it prints one closing line; once a first bad commit is known it prints that
 * commit; otherwise it prints the current and bad commits, good and skipped counts, and an
 * optional step estimate.
 */
using Graft.Core.Text;

using Graft.Application.Reports;

namespace Graft.Cli;

internal static class BisectTextFormatter
{
    public static void Write(TextWriter output, BisectReport report)
    {
        BisectStateDto state = report.State;
        if (!state.InProgress)
        {
            // One message is kept for a reset whose status is succeeded; any other action or
            // status while idle gets the other.
            output.WriteLine(report.Action == "reset" && report.Status == "succeeded"
                    ? Texts.Get("Cli.BisectTextFormatter.14")
                    : Texts.Get("Cli.BisectTextFormatter.15"));
            return;
        }

        if (state.FirstBad != null)
        {
            output.WriteLine(Texts.Get("Cli.BisectTextFormatter.16") + state.FirstBad);
            output.WriteLine(Texts.Get("Cli.BisectTextFormatter.17"));
            return;
        }

        output.WriteLine(Texts.Get("Cli.BisectTextFormatter.18") + (state.Current ?? "?"));
        output.WriteLine(Texts.Get("Cli.BisectTextFormatter.19") + (state.Bad ?? Texts.Get("Cli.BisectTextFormatter.20")));
        // Counts use the invariant culture, so digits print the same under any locale.
        output.WriteLine(Texts.Get("Cli.BisectTextFormatter.21") + state.Good.Count.ToString(
                System.Globalization.CultureInfo.InvariantCulture) + Texts.Get("Cli.BisectTextFormatter.22") +
                         state.Skipped.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // The estimate line appears only when both steps and candidates remaining are known.
        if (state.StepsRemaining is { } steps && state.CandidatesRemaining is { } left)
        {
            output.WriteLine(Texts.FormatInvariant("Cli.BisectTextFormatter.23", steps, left));
        }
    }
}
