/*
 * Finds exports that vanished from the old list and reappeared in the new one under a different
 * trailing number, with everything else equal. The matched old exports, and each export reference
 * in the old list that points at or under them, are rewritten to the new names. This lets the old
 * list line up by path with the new one. The renames are returned sorted by old path. When nothing
 * matches, the old exports come back unchanged with an empty rename list.
 */
using Graft.Core.Model;
using System.Collections.Immutable;
using System.Text.RegularExpressions;

namespace Graft.Core.Diff;
internal static partial class RecreatedExportMatcher {
    public static (EquatableArray<AssetExport> Exports, EquatableArray<ExportRename> Renames) Match(
        EquatableArray<AssetExport> oldExports, EquatableArray<AssetExport> newExports) {
        HashSet<string> oldPaths = oldExports.Select(e => ModelPath.ForExport(e).Value).ToHashSet(StringComparer.Ordinal);
        HashSet<string> newPaths = newExports.Select(e => ModelPath.ForExport(e).Value).ToHashSet(StringComparer.Ordinal);
        List<AssetExport> introducedExports = newExports
            .Where(e => !oldPaths.Contains(ModelPath.ForExport(e).Value))
            .ToList();
        // If there are no new paths, no rename is possible.
        if (introducedExports.Count == 0) {
            return (oldExports, EquatableArray.Create<ExportRename>());
        }

        List<(AssetExport Removed, AssetExport Introduced)> matches = [];
        // Only exports whose path is absent from the new list are candidates.
        foreach (AssetExport removed in oldExports.Where(e => !newPaths.Contains(ModelPath.ForExport(e).Value))) {
            string? baseName = BaseName(removed.ObjectName);
            if (baseName is null) {
                continue;
            }

            // A candidate takes the first introduced export with the same outer, class and base
            // name that is record-equal to it once the name is swapped. That export is removed
            // from the pool, so it cannot match twice.
            AssetExport? replacement = introducedExports.Find(a =>
                a.Outer == removed.Outer && a.Class == removed.Class && BaseName(a.ObjectName) == baseName &&
                removed with { ObjectName = a.ObjectName } == a);
            if (replacement is not null) {
                _ = introducedExports.Remove(replacement);
                matches.Add((removed, replacement));
            }
        }

        if (matches.Count == 0) {
            return (oldExports, EquatableArray.Create<ExportRename>());
        }

        List<(string[] From, string[] To)> chains = matches.Select(r => (Chain(r.Removed), Chain(r.Introduced))).ToList();
        // Only the old list is rewritten; the new exports keep their names.
        EquatableArray<AssetExport> exports = oldExports.Select(e => Rewrite(e, chains)).ToEquatableArray();
        EquatableArray<ExportRename> renames = matches
            .Select(r => new ExportRename(ModelPath.ForExport(r.Removed), ModelPath.ForExport(r.Introduced)))
            .OrderBy(r => r.Old.Value, StringComparer.Ordinal)
            .ToEquatableArray();
        return (exports, renames);
    }

    /// <summary>
    /// Returns the part before a trailing underscore and digits, e.g. "Node_Call_3" gives
    /// "Node_Call". Names without such a suffix give null and are never matched.
    /// </summary>
    private static string? BaseName(string name) {
        Match match = NumberedName().Match(name);
        return match.Success ? match.Groups[1].Value : null;
    }

    /// <summary>
    /// Builds the full name path: outer names first, then the export's own name.
    /// </summary>
    private static string[] Chain(AssetExport export) {
        EquatableArray<string> outer = export.Outer.Names;
        int index = 0;
        string[] chain = new string[1 + outer.Count];
        foreach (string n in outer) {
            chain[index++] = n;
        }

        chain[index] = export.ObjectName;
        return chain;
    }

    private static AssetExport Rewrite(AssetExport export, List<(string[] From, string[] To)> chains) {
        // The export's own path goes through the same prefix rewrite, so a matched export takes
        // its new final name. Its outer, class, super, template, property objects, pin objects and
        // pin links are rewritten by the same rule.
        ObjectReference id = Rewrite(ObjectReference.Export(Chain(export)), chains);
        return export with {
            ObjectName = id.Names[id.Names.Count - 1],
            Outer = export.Outer.Kind == ObjectReferenceKind.Null ? export.Outer : Rewrite(export.Outer, chains),
            Class = Rewrite(export.Class, chains),
            Super = Rewrite(export.Super, chains),
            Template = Rewrite(export.Template, chains),
            Properties = export.Properties.Select(p => p with { Value = Rewrite(p.Value, chains) }).ToEquatableArray(),
            Pins = export.Pins.Select(p => p with {
                SubCategoryObject = Rewrite(p.SubCategoryObject, chains),
                DefaultObject = Rewrite(p.DefaultObject, chains),
                LinkedTo = p.LinkedTo.Select(l => l with { Node = Rewrite(l.Node, chains) }).ToEquatableArray()
            }).ToEquatableArray()
        };
    }

    private static PropertyValue Rewrite(PropertyValue value, List<(string[] From, string[] To)> chains) =>
        value switch {
            ObjectValue v => new ObjectValue(Rewrite(v.Reference, chains)),
            StructValue v => v with { Fields = v.Fields.Select(f => f with { Value = Rewrite(f.Value, chains) }).ToEquatableArray() },
            ArrayValue v => new ArrayValue(v.Items.Select(i => Rewrite(i, chains)).ToEquatableArray()),
            SetValue v => new SetValue(v.Items.Select(i => Rewrite(i, chains)).ToEquatableArray()),
            MapValue v => new MapValue(v.Entries.Select(e => new MapEntry(Rewrite(e.Key, chains), Rewrite(e.Value, chains))).ToEquatableArray()),
            _ => value
        };

    /// <summary>
    /// Rewrites only export references whose name path starts with a matched old chain, replacing
    /// that prefix and keeping the rest. Example: with [Graph, Node_1] to [Graph, Node_2],
    /// reference [Graph, Node_1, Pin] becomes [Graph, Node_2, Pin]. The first matching chain wins.
    /// </summary>
    private static ObjectReference Rewrite(ObjectReference reference, List<(string[] From, string[] To)> chains) {
        if (reference.Kind != ObjectReferenceKind.Export) {
            return reference;
        }

        foreach ((string[] from, string[] to) in chains) {
            if (reference.Names.Count >= from.Length &&
                reference.Names.Take(from.Length).SequenceEqual(from, StringComparer.Ordinal)) {
                List<string> names = [.. to];
                names.AddRange(reference.Names.Skip(from.Length));
                return ObjectReference.Export(names.ToArray());
            }
        }

        return reference;
    }

    /// <summary>
    /// Group 1 is greedy, so only the last underscore-number suffix is stripped.
    /// </summary>
    [GeneratedRegex(@"^(.+)_\d+$", RegexOptions.CultureInvariant)]
    private static partial Regex NumberedName();
}
