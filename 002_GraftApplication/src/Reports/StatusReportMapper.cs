/*
 * Turns a status snapshot into its status report: Map copies the position fields across, marks the
 * report clean when there are no entries, and converts each entry through MapEntry, which takes
 * its label from StateOf and its asset flag from the caller's isStructured predicate.
 */
using System;
using System.Linq;
using Graft.Core.Git.Status;

namespace Graft.Application.Reports;

/// <summary>
/// Shapes a StatusSnapshot into its report and maps entries into their
/// serializable rows.
/// </summary>
public static class StatusReportMapper
{
    public static StatusReport Map(
        string repositoryRoot,
        StatusSnapshot snapshot,
        Func<string, bool> isStructured)
    {
        ArgumentNullException.ThrowIfNull(repositoryRoot);
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(isStructured);

        // Clean depends only on Entries.IsEmpty, so any entry at all, untracked or ignored
        // included, makes the report not clean.
        return new StatusReport(
            ReportSchema.Version, "status", repositoryRoot,
            snapshot.Branch, snapshot.IsDetached, snapshot.Oid,
            snapshot.Upstream, snapshot.Ahead, snapshot.Behind,
            snapshot.Entries.IsEmpty,
            snapshot.Entries.Select(e => MapEntry(e, isStructured)).ToList());
    }

    /// <summary>
    /// The display label of a working-tree change. Concrete kinds win over
    /// the generic add/delete/type vocabulary; the default is modification.
    /// </summary>
    public static string StateOf(StatusEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);

        // Kind is checked before the columns: Renamed with Index Added reads "renamed". Otherwise
        // Added in either column beats Deleted, so Index Deleted with Worktree Added reads
        // "added".
        return entry.Kind switch
        {
            StatusEntryKind.Untracked => "untracked",
            StatusEntryKind.Ignored => "ignored",
            StatusEntryKind.Unmerged => "conflict",
            StatusEntryKind.Renamed => "renamed",
            StatusEntryKind.Copied => "copied",
            _ =>
                entry.Index == StatusChange.Added || entry.Worktree == StatusChange.Added ? "added" :
                entry.Index == StatusChange.Deleted || entry.Worktree == StatusChange.Deleted ? "deleted" :
                entry.Index == StatusChange.TypeChanged || entry.Worktree == StatusChange.TypeChanged ? "typeChanged" :
                "modified",
        };
    }

    /// <summary>
    /// isStructured runs once per entry, on its Path.
    /// </summary>
    private static StatusFileDto MapEntry(StatusEntry entry, Func<string, bool> isStructured)
        => new(
            entry.Path, entry.OriginalPath,
            StateOf(entry),
            EnumNames.Of(entry.Index), EnumNames.Of(entry.Worktree),
            isStructured(entry.Path));
}
