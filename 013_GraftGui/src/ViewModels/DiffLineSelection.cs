using Graft.Core.Git.Staging;

namespace Graft.Gui.ViewModels;

/// <summary>
/// Gemeinsame Bildung der Zeilenauswahl des eingebetteten Diff-Viewers: aus den
/// angetickten Zeilen einer inline aufgeklappten Datei wird je Hunk entweder der
/// ganze Hunk oder eine Menge einzelner geänderter Zeilen.
/// </summary>
public static class DiffLineSelection
{
    /// <summary>
    /// Liest per <see cref="DiffLineItem.HunkIndex"/>/<see cref="DiffLineItem.LineIndex"/>/
    /// <see cref="DiffLineItem.IsHeader"/> je Hunk genau eine Auswahl: ganzer Hunk
    /// (Zeilenmenge <c>null</c>), sobald seine Kopfzeile ausgewählt ist, sonst die
    /// einzelnen ausgewählten geänderten Zeilen. Indizes kommen ausschließlich aus dem
    /// geparsten Diff – kein Text-Präfix-Matching. Das Ergebnis ist nach Hunk-Index sortiert.
    /// </summary>
    /// <param name="rows">Ausgewählte Zeilen des eingebetteten Viewers.</param>
    public static IReadOnlyList<GitPatchSelection> Build(IEnumerable<DiffLineItem> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);

        var wholeHunks = new HashSet<int>();
        var lines = new SortedDictionary<int, SortedSet<int>>();
        foreach (var row in rows)
        {
            // Rows from plain text have HunkIndex -1 and are ignored.
            if (row.HunkIndex < 0)
            {
                continue;
            }
            if (row.IsHeader)
            {
                _ = wholeHunks.Add(row.HunkIndex);
            }
            else if (row.IsChange && row.LineIndex >= 0)
            {
                if (!lines.TryGetValue(row.HunkIndex, out var hunk))
                {
                    lines[row.HunkIndex] = hunk = [];
                }
                _ = hunk.Add(row.LineIndex);
            }
        }

        // A picked header wins over any single lines of the same hunk, which then gets a null line
        // set meaning the whole hunk. Each hunk appears once and the list is sorted by index; with
        // no usable rows the result is empty.
        return [.. wholeHunks
            .Concat(lines.Keys)
            .Distinct()
            .Order()
            .Select(hunkIndex => wholeHunks.Contains(hunkIndex)
                ? new GitPatchSelection(hunkIndex, null)
                : new GitPatchSelection(hunkIndex, [.. lines[hunkIndex]]))];
    }

    /// <summary>
    /// Zählt die Änderungszeilen aus <paramref name="all"/>, die eine Auswahl erfasst:
    /// Zeilen eines Hunks mit ausgewählter Kopfzeile und einzeln ausgewählte Zeilen.
    /// </summary>
    /// <param name="picked">Zeilenliste nach der Auswahl im eingebetteten Viewer.</param>
    /// <param name="all">Gesamte Zeilenliste des Viewers.</param>
    public static int CountChanges(IEnumerable<DiffLineItem> picked, IReadOnlyList<DiffLineItem> all)
    {
        ArgumentNullException.ThrowIfNull(picked);
        ArgumentNullException.ThrowIfNull(all);

        // The picked rows are materialized once because they are scanned for every row of all.
        var rows = picked.ToList();
        var wholeHunks = rows
            .Where(row => row.IsHeader && row.HunkIndex >= 0)
            .Select(row => row.HunkIndex)
            .ToHashSet();
        // rows.Contains uses record value equality, so an equal row counts as picked. A change in
        // a whole hunk that is also picked on its own is still counted only once.
        return all.Count(row => row.IsChange && (wholeHunks.Contains(row.HunkIndex) || rows.Contains(row)));
    }
}
