/*
 * Turns the flat list of changed paths into the rows of an indented folder tree. Update splits
 * each path on '/' into a tree of Node folders, then Emit walks it depth-first: at each level it
 * emits folders first, then files, each group sorted case-insensitively, and skips the contents of
 * collapsed folders. Row objects are cached in _folders and _files, so each rebuild reuses the
 * same instances. Toggling a folder flips its key in _collapsed and reruns Update on the last item
 * list, so folders only respond after Update has run once.
 */
namespace Graft.Gui.ViewModels;

using Graft.Gui.Mvvm;

/// <summary>
/// Builds and reconciles the changed-files tree of the working copy. Groups
/// the flat path list into folders, but updates the tracked rows in place so
/// virtualization and the user's selection survive a refresh.
/// </summary>
public sealed class ChangeTree
{
    /// <summary>
    /// Full folder keys the user collapsed; entries are kept even when the folder later drops out
    /// of the tree.
    /// </summary>
    private readonly HashSet<string> _collapsed = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by folder key plus merged label, so one folder shown under a different merged chain
    /// gets its own row; entries are never removed.
    /// </summary>
    private readonly Dictionary<string, ChangeTreeRow> _folders = new(StringComparer.Ordinal);
    /// <summary>
    /// Unlike _folders, this cache is pruned in Update to the items of the latest list.
    /// </summary>
    private readonly Dictionary<ChangeItem, ChangeTreeRow> _files = [];
    private IReadOnlyList<ChangeItem> _items = [];

    public RangeObservableCollection<ChangeTreeRow> Rows { get; } = [];

    public int FileCount => _items.Count;

    /// <summary>The row presenting this item, or null while it is filtered or collapsed away.</summary>
    public ChangeTreeRow? RowOf(ChangeItem? item)
        => item is not null && _files.TryGetValue(item, out var row) && Rows.Contains(row) ? row : null;

    public void Update(IReadOnlyList<ChangeItem> items)
    {
        _items = items;
        var root = new Node(string.Empty);
        foreach (var item in items)
        {
            var node = root;
            // Everything but the last segment is a folder: "src/ui/a.cs" gives folders "src" and
            // "src/ui" and file "a.cs", while "a.cs" lands directly in the root's Files.
            var parts = item.Path.TrimEnd('/').Split('/');
            for (var index = 0; index < parts.Length - 1; index++)
            {
                // The root key is empty, so first-level keys carry no leading slash.
                var key = node.Key.Length == 0 ? parts[index] : node.Key + "/" + parts[index];
                if (!node.Folders.TryGetValue(parts[index], out var next))
                {
                    next = new Node(key);
                    node.Folders.Add(parts[index], next);
                }
                node = next;
            }
            node.Files.Add(item);
        }

        // Capacity guesses one folder row for every four files.
        var rows = new List<ChangeTreeRow>(items.Count + items.Count / 4);
        Emit(root, 0, rows);
        var present = items.ToHashSet();
        // ToList copies the stale keys first, because removing entries while enumerating the
        // dictionary's Keys would throw.
        foreach (var gone in _files.Keys.Where(k => !present.Contains(k)).ToList())
        {
            _files.Remove(gone);
        }

        ListSync.Apply(Rows, rows);
    }

    private void Emit(Node node, int depth, List<ChangeTreeRow> rows)
    {
        foreach (var folder in node.Folders.OrderBy(f => f.Key, StringComparer.OrdinalIgnoreCase))
        {
            var (label, child) = folder;
            // A folder holding a single folder and no files reads as that
            // folder's contents, so merge the chain into "a/b/c".
            while (child.Files.Count == 0 && child.Folders.Count == 1)
            {
                var (name, next) = child.Folders.First();
                label = label + "/" + name;
                child = next;
            }

            // The row takes the deepest folder's key, so collapsing a merged "a/b/c" records
            // "a/b/c".
            var row = FolderRow(child.Key, label);
            row.Depth = depth;
            // Folders are expanded unless their key was collapsed.
            row.IsExpanded = !_collapsed.Contains(child.Key);
            rows.Add(row);
            if (row.IsExpanded)
            {
                Emit(child, depth + 1, rows);
            }
        }

        foreach (var file in node.Files.OrderBy(f => f.FileName, StringComparer.OrdinalIgnoreCase))
        {
            if (!_files.TryGetValue(file, out var row))
            {
                row = ChangeTreeRow.File(file);
                _files.Add(file, row);
            }

            row.Depth = depth;
            rows.Add(row);
        }
    }

    private ChangeTreeRow FolderRow(string key, string label)
    {
        // The newline keeps key and label apart within the combined cache id.
        var id = key + "\n" + label;
        if (!_folders.TryGetValue(id, out var row))
        {
            row = ChangeTreeRow.Folder(key, label, Toggle);
            _folders.Add(id, row);
        }

        return row;
    }

    private void Toggle(ChangeTreeRow folder)
    {
        // Remove returns false when the key was absent, so the same call both expands and
        // collapses.
        if (!_collapsed.Remove(folder.Key))
        {
            _collapsed.Add(folder.Key);
        }

        Update(_items);
    }

    /// <summary>
    /// Key is the folder's full path from the root.
    /// </summary>
    private sealed class Node(string key)
    {
        public string Key { get; } = key;
        public Dictionary<string, Node> Folders { get; } = new(StringComparer.Ordinal);
        public List<ChangeItem> Files { get; } = [];
    }
}
