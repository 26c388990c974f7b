using System;
using System.Collections.Generic;
using System.Linq;

namespace Graft.Gui.ViewModels;

/// <summary>
/// Builds the rows of the repository file tree.
///
/// With a filter, the rows are a flat list of the paths that contain every filter word
/// (case-insensitive), capped, with the full path as both key and label. Without a filter,
/// rows are built level by level: folder rows first, then file rows, each sorted
/// case-insensitively, descending only into expanded folders; the key is always the full path.
/// </summary>
public static class FileTreeBuilder
{
    /// <summary>Cap for the flat filter view.</summary>
    private const int MaxFilteredFiles = 500;

    /// <summary>
    /// Entry point for the tree rows. The file callback receives full path, label and depth; the
    /// flat view passes the full path as both key and label, at depth zero. Paths are expected to
    /// use '/' as separator.
    /// </summary>
    public static List<ProjectTreeRow> Build(
        IEnumerable<string> files,
        IReadOnlySet<string> expanded,
        string filter,
        Action<ProjectTreeRow> toggle,
        Func<string, string, int, ProjectTreeRow> file)
    {
        ArgumentNullException.ThrowIfNull(files);
        // Reuses the caller's list when it already is one, so the recursive levels can filter it
        // without copying it first.
        var all = files as List<string> ?? files.ToList();
        var rows = new List<ProjectTreeRow>();
        // Blank or space-only filters split into no words, so they give the tree view, not an
        // empty flat list.
        string[] words = filter.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length > 0)
        {
            rows.AddRange(all
                .Where(f => words.All(w => f.Contains(w, StringComparison.OrdinalIgnoreCase)))
                .Take(MaxFilteredFiles)
                .Select(f => file(f, f, 0)));
            return rows;
        }

        AddLevel(rows, all, string.Empty, 0, expanded, toggle, file);
        return rows;
    }

    private static void AddLevel(List<ProjectTreeRow> rows, List<string> files, string prefix, int depth, IReadOnlySet<string> expanded, Action<ProjectTreeRow> toggle, Func<string, string, int, ProjectTreeRow> file)
    {
        var folders = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var leaves = new List<string>();
        foreach (string path in files)
        {
            // Every path handed to a level starts with its prefix; the prefix is "" at the root
            // and "folder/" below it.
            string rest = path[prefix.Length..];
            int cut = rest.IndexOf('/');
            if (cut < 0)
            {
                leaves.Add(path);
            }
            else
            {
                // Only the first segment below the prefix counts here, so "a/b/c.txt" under ""
                // adds just folder "a".
                folders.Add(rest[..cut]);
            }
        }

        foreach (string folder in folders)
        {
            string key = prefix + folder;
            bool isOpen = expanded.Contains(key);
            rows.Add(new ProjectTreeRow(key, folder, depth, isFolder: true, isOpen, toggle));
            if (isOpen)
            {
                string inner = key + "/";
                // Only the paths under this folder go down a level, filtered with the trailing
                // slash so "src" does not also pick up "src2/x".
                AddLevel(rows, [.. files.Where(f => f.StartsWith(inner, StringComparison.Ordinal))], inner, depth + 1, expanded, toggle, file);
            }
        }

        foreach (string leaf in leaves.OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            // The label drops the prefix, so "a/b.txt" at depth one shows as "b.txt".
            rows.Add(file(leaf, leaf[prefix.Length..], depth));
        }
    }
}
