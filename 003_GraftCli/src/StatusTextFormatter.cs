/*
 * Renders a status snapshot as text: a branch line, then either a clean-tree message or a count
 * followed by one two-letter code and path per entry. Paths pass through the optional displayPath
 * function, which defaults to returning them unchanged.
 */
using Graft.Core.Git.Status;
using Graft.Core.Text;

namespace Graft.Cli;

/// <summary>Plain text output for <c>graft status</c>.</summary>
internal static class StatusTextFormatter
{
    public static void Write(TextWriter writer, StatusSnapshot snapshot,
        Func<string, string>? displayPath = null)
    {
        ArgumentNullException.ThrowIfNull(writer); ArgumentNullException.ThrowIfNull(snapshot);
        displayPath ??= path => path;
        writer.WriteLine(BranchLine(snapshot));
        // An empty snapshot writes only the branch line and one message, with no count.
        if (snapshot.Entries.IsEmpty)
        {
            writer.WriteLine(Texts.Get("Cli.StatusTextFormatter.162"));
            return;
        }
        writer.WriteLine(Texts.FormatInvariant("Cli.StatusTextFormatter.163", snapshot.Entries.Length));
        foreach (StatusEntry entry in snapshot.Entries)
        {
            // For a rename, both the original and the new path go through displayPath.
            string path = entry.OriginalPath is null
                ? displayPath(entry.Path) : displayPath(entry.OriginalPath) + " -> " + displayPath(entry.Path);
            writer.WriteLine(Code(entry) + " " + path);
        }
    }

    private static string BranchLine(StatusSnapshot snapshot)
    {
        // A detached HEAD shows the first seven characters of the object id when one is known.
        if (snapshot.IsDetached)
            return Texts.Get("Cli.StatusTextFormatter.164") + (snapshot.Oid is null ? string.Empty
                : Texts.Get("Cli.StatusTextFormatter.165") + snapshot.Oid[..Math.Min(7, snapshot.Oid.Length)]);
        string line = Texts.Get("Cli.StatusTextFormatter.166") + (snapshot.Branch ?? Texts.Get("Cli.StatusTextFormatter.167"));
        // Unborn branches return before the upstream is checked, so they never get a tracking
        // suffix.
        if (snapshot.IsUnborn) return line + Texts.Get("Cli.StatusTextFormatter.168");
        if (snapshot.Upstream is null) return line;
        // Ahead and behind counts appear only when Ahead is set.
        string tracking = snapshot.Ahead is null ? string.Empty
            : Texts.FormatInvariant("Cli.StatusTextFormatter.169", snapshot.Ahead, snapshot.Behind);
        return line + " → " + snapshot.Upstream + tracking;
    }

    // Two-letter code: untracked and ignored entries get Git's markers, all others their index and
    // worktree letters with dots shown as spaces.
    private static string Code(StatusEntry entry) => entry.Kind switch
    {
        StatusEntryKind.Untracked => "??",
        StatusEntryKind.Ignored => "!!",
        _ => entry.Code.Replace('.', ' ')
    };
}
