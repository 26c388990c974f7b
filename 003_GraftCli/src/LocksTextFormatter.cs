using Graft.Application.Reports;
using Graft.Core.Text;

namespace Graft.Cli;

/// <summary>
/// Renders the <c>graft locks</c> human listing: one row per held lock (path, owner, id), my own
/// flagged; a notice when no locks are held.
/// </summary>
internal static class LocksTextFormatter
{
    public static void Write(TextWriter output, LocksReport report)
    {
        // An empty listing prints a notice instead of an empty table.
        if (report.Locks.Count == 0)
        {
            output.WriteLine(Texts.Get("Cli.LocksTextFormatter.188"));
            return;
        }

        foreach (LockDto lockEntry in report.Locks)
        {
            // IsMine is compared to true, so both null and false leave the row unflagged.
            string mine = lockEntry.IsMine == true
                ? Texts.Get("Cli.LocksTextFormatter.187")
                : string.Empty;
            output.WriteLine($"{lockEntry.Path}\t{lockEntry.Owner}\t{lockEntry.Id}{mine}");
        }
    }
}
