/*
 * Turns an asset diff into one drawable graph per outer object. Changed exports that look like
 * graph nodes are grouped by their outer path, and each group becomes a set of boxes at their
 * stored positions. Pin connections from the old and new sides are compared, so each link is
 * marked as added, removed or unchanged. Links that leave the group get an extra box for the
 * unknown end, and then all boxes are shifted and pushed down until none overlap.
 */
using System.Globalization;
using System.Text;
using Graft.Core.Diff;
using Graft.Core.Model;

namespace Graft.Gui.ViewModels;

public sealed record NodeGraphItem(
    string Title,
    IReadOnlyList<NodeGraphNode> Nodes,
    IReadOnlyList<NodeGraphLink> Links,
    double Width,
    double Height)
{
    private const double Scale = 0.6;
    private const double Margin = 16;
    private const double Gap = 12;
    private const double ContextOffset = 220;
    private const int MaxPinsPerSide = 4;

    /// <summary>
    /// Compares nodes and links in order, so the same content in a different order is not equal.
    /// </summary>
    public bool Equals(NodeGraphItem? other) =>
        other is not null &&
        Title == other.Title &&
        Width.Equals(other.Width) &&
        Height.Equals(other.Height) &&
        Nodes.SequenceEqual(other.Nodes) &&
        Links.SequenceEqual(other.Links);

    /// <summary>
    /// Uses only the counts, which stays consistent with Equals because equal items always have
    /// equal counts.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Title, Nodes.Count, Links.Count);

    public static IReadOnlyList<NodeGraphItem> Build(AssetDiff diff)
    {
        ArgumentNullException.ThrowIfNull(diff);

        var items = new List<NodeGraphItem>();
        // An export counts if either flag reports a content change. Its newer side is used when
        // present, so removed exports still qualify through Old.
        var changedNodes = diff.Exports
            .Where(e => e.HasContentChanges || e.Has(ChangeCategory.Content))
            .Where(e => IsNode(e.New ?? e.Old))
            .ToList();

        // GroupBy keeps the order in which each outer path first appears. An empty diff yields an
        // empty list.
        foreach (var graphNodes in changedNodes.GroupBy(e => OuterKey(e.New ?? e.Old)))
            items.Add(BuildGraph(graphNodes.ToList()));

        return items;
    }

    private static NodeGraphItem BuildGraph(List<ExportDiff> exports)
    {
        var outer = (exports[0].New ?? exports[0].Old).Outer;
        var title = outer.Names.Count > 0 ? outer.Names[^1] : string.Empty;
        // Links are kept as tuples oriented from output to input, so the same connection read from
        // either end collapses to one entry.
        var oldLinks = new HashSet<(string Node, string Pin, string TargetNode, string TargetPin)>();
        var newLinks = new HashSet<(string Node, string Pin, string TargetNode, string TargetPin)>();

        foreach (var export in exports)
        {
            // One side is null for added or removed exports. AddLinks skips it, so such a node
            // contributes links to one set only.
            AddLinks(oldLinks, export.Old);
            AddLinks(newLinks, export.New);
        }

        var boxes = new List<NodeGraphNode>();
        var keys = new HashSet<string>(StringComparer.Ordinal);

        foreach (var diff in exports)
        {
            var export = diff.New ?? diff.Old;
            var change = diff.Change;
            var key = Key(export);

            keys.Add(key);
            boxes.Add(new(key, TitleOf(export), KindOf(export), change,
                          Position(export, "NodePosX") * Scale, Position(export, "NodePosY") * Scale,
                          Pins(export, PinDirection.Input), Pins(export, PinDirection.Output)));
        }

        var links = new List<NodeGraphLink>();
        foreach (var link in oldLinks.Union(newLinks))
        {
            // A link in both sets gets null. A link only in newLinks is Added, and one only in
            // oldLinks is Removed.
            var change = oldLinks.Contains(link) == newLinks.Contains(link) ? null :
                (ChangeKind?)(newLinks.Contains(link) ? ChangeKind.Added : ChangeKind.Removed);

            links.Add(new(link.Node, link.Pin, link.TargetNode, link.TargetPin, change));
        }

        // Context boxes must be added before Arrange, so they are shifted and de-overlapped
        // together with the real nodes.
        AddContextNodes(boxes, keys, links);
        var nodes = Arrange(boxes);
        return new(
            title,
            nodes,
            links.OrderBy(l => l.Change is not null).ToList(),
            nodes.Count == 0 ? 0 : nodes.Max(n => n.X + NodeGraphNode.Width) + Margin,
            nodes.Count == 0 ? 0 : nodes.Max(n => n.Y + n.Height) + Margin);
    }

    private static void AddContextNodes(List<NodeGraphNode> nodes, HashSet<string> keys, List<NodeGraphLink> links)
    {
        var nodesByKey = nodes.ToDictionary(n => n.Key, StringComparer.Ordinal);
        var contexts = new Dictionary<string, (NodeGraphNode Node, bool IsTarget, List<string> Inputs, List<string> Outputs)>(StringComparer.Ordinal);

        foreach (var link in links)
        {
            // Every link comes from a node in this group, so one end is always in keys. The other
            // end becomes the context, and isTarget tells whether that context receives the link.
            var (context, known, pin, isTarget) = keys.Contains(link.ToNode)
                ? (link.FromNode, link.ToNode, link.FromPin, false)
                : (link.ToNode, link.FromNode, link.ToPin, true);

            // Both ends are in the group, so no extra box is needed.
            if (keys.Contains(context))
                continue;

            if (!contexts.TryGetValue(context, out var state))
            {
                // The first link that reaches a context fixes which known node it is anchored to
                // and which side it sits on.
                state = (nodesByKey[known], isTarget, new(), new());
                contexts[context] = state;
            }

            // A context that is a link target shows that link's pin on its input side. A context
            // that is a source shows it on its output side. Duplicate pin names are dropped.
            var pins = isTarget ? state.Inputs : state.Outputs;
            if (!pins.Contains(pin, StringComparer.Ordinal))
                pins.Add(pin);
        }

        foreach (var (key, state) in contexts)
        {
            // The title is built from the last path segment only, or from the whole key when it
            // has no '/'.
            var name = key[(key.LastIndexOf('/') + 1)..];
            nodes.Add(new(
                key, TitleOfName(name), KindOfName(name), null,
                state.Node.X + (state.IsTarget ? ContextOffset : -ContextOffset), state.Node.Y,
                VisiblePins(state.Inputs), VisiblePins(state.Outputs)));
        }
    }

    /// <summary>
    /// Boxes keep their X. Only Y is pushed, so columns stay aligned while rows grow downward.
    /// </summary>
    private static List<NodeGraphNode> Arrange(List<NodeGraphNode> nodes)
    {
        if (nodes.Count == 0)
            return nodes;

        var minX = nodes.Min(n => n.X);
        var minY = nodes.Min(n => n.Y);
        var arranged = new List<NodeGraphNode>();

        // Boxes that are not context boxes are placed first, then top to bottom and left to right,
        // so context boxes are the ones that get pushed.
        foreach (var node in nodes.OrderBy(n => n.IsContext).ThenBy(n => n.Y).ThenBy(n => n.X))
        {
            // The smallest X and Y land at Margin. For example, positions -120 and 30 become 16
            // and 166.
            var x = node.X - minX + Margin;
            var y = node.Y - minY + Margin;
            var moved = true;

            // Pushing below one box can create an overlap with a box already checked, so the scan
            // repeats until a full pass moves nothing.
            while (moved)
            {
                moved = false;
                foreach (var other in arranged)
                {
                    // Boxes are treated as NodeGraphNode.Width wide, plus Gap on each side; height comes from each
                    // node.
                    if (x < other.X + NodeGraphNode.Width + Gap && other.X < x + NodeGraphNode.Width + Gap &&
                        y < other.Y + other.Height + Gap && other.Y < y + node.Height + Gap)
                    {
                        // With the other box at Y=16 and height 80, this box moves to 16 + 80 + 12
                        // = 108.
                        y = other.Y + other.Height + Gap;
                        moved = true;
                    }
                }
            }

            arranged.Add(node with { X = x, Y = y });
        }

        return arranged;
    }

    private static void AddLinks(HashSet<(string Node, string Pin, string TargetNode, string TargetPin)> links, AssetExport? node)
    {
        if (node is null)
            return;

        var name = Key(node);
        foreach (var pin in node.Pins)
        {
            foreach (var link in pin.LinkedTo)
            {
                // The target key is joined the same way as Key, so link ends match the node keys
                // in the graph.
                var target = string.Join('/', link.Node.Names);
                links.Add(pin.Direction == PinDirection.Output
                    ? (name, pin.Name, target, link.PinName)
                    : (target, link.PinName, name, pin.Name));
            }
        }
    }

    /// <summary>
    /// Comment boxes are excluded even if they carry a position. Anything else qualifies by a
    /// position property or by its class name.
    /// </summary>
    private static bool IsNode(AssetExport? export) =>
        export is not null &&
        !ClassName(export).Contains("Comment", StringComparison.Ordinal) &&
        (export.Properties.Any(p => p.Name is "NodePosX" or "NodePosY") ||
         ClassName(export).Contains("GraphNode", StringComparison.Ordinal) ||
         ClassName(export).StartsWith("K2Node", StringComparison.Ordinal));

    private static string OuterKey(AssetExport export) => string.Join('/', export.Outer.Names);

    /// <summary>
    /// Falls back to the bare object name when there is no outer path.
    /// </summary>
    private static string Key(AssetExport export) =>
        export.Outer.Names.Count == 0 ? export.ObjectName : OuterKey(export) + "/" + export.ObjectName;

    private static string ClassName(AssetExport export) =>
        export.Class.Names.Count > 0 ? export.Class.Names[^1] : string.Empty;

    /// <summary>
    /// A missing or non-scalar property gives 0. Conversion uses the invariant culture, so it does
    /// not depend on the user's locale.
    /// </summary>
    private static double Position(AssetExport export, string name) =>
        export.Properties.FirstOrDefault(p => p.Name == name)?.Value is ScalarValue value
            ? Convert.ToDouble(value.Value, CultureInfo.InvariantCulture)
            : 0;

    /// <summary>
    /// Pins in the "exec" category are left out, so only data pins are listed.
    /// </summary>
    private static List<NodeGraphPin> Pins(AssetExport export, PinDirection direction) =>
        VisiblePins(export.Pins
            .Where(p => p.Direction == direction && p.Category != "exec")
            .Select(p => p.Name));

    /// <summary>
    /// The hidden names are filtered before Take, so up to MaxPinsPerSide visible pins remain. A
    /// pin named "self" is shown as "Target".
    /// </summary>
    private static List<NodeGraphPin> VisiblePins(IEnumerable<string> names) =>
        names.Where(n => n is not ("WorldContextObject" or "__WorldContext" or "OutputDelegate"))
            .Take(MaxPinsPerSide)
            .Select(n => new NodeGraphPin(n, n == "self" ? "Target" : Words(n)))
            .ToList();

    /// <summary>
    /// Titles are chosen in this order: custom function name, event or function member, macro
    /// graph, variable, then the class name.
    /// </summary>
    private static string TitleOf(AssetExport export)
    {
        var className = ClassName(export);
        var member = Member(export, "EventReference") ?? Member(export, "FunctionReference");
        var custom = Scalar(export, "CustomFunctionName");
        if (custom?.Length > 0)
            return Words(custom);

        if (member is not null)
        {
            // On event classes, a "Receive" prefix is swapped for "Event ". For example,
            // "ReceiveBeginPlay" becomes "Event Begin Play".
            if (className.Contains("Event", StringComparison.Ordinal) && member.StartsWith("Receive", StringComparison.Ordinal))
                return "Event " + Words(member["Receive".Length..]);

            return Words(member.StartsWith("K2_", StringComparison.Ordinal) ? member[3..] : member);
        }

        var macroName = export.Properties.FirstOrDefault(p => p.Name == "MacroGraphReference")?.Value is StructValue macro &&
                        macro.Fields.FirstOrDefault(f => f.Name == "MacroGraph")?.Value is ObjectValue graph &&
                        graph.Reference?.Names.Count > 0
            ? graph.Reference.Names[^1] : null;
        if (macroName is not null)
            return Words(macroName);

        var variable = Member(export, "VariableReference");
        // Classes whose name contains "Set" get a "Set " prefix. Otherwise the variable name alone
        // is used.
        if (variable is not null)
            return className.Contains("Set", StringComparison.Ordinal) ? "Set " + Words(variable) : Words(variable);

        return TitleOfName(className);
    }

    private static string TitleOfName(string name)
    {
        var title = name.StartsWith("K2Node_", StringComparison.Ordinal) ? name["K2Node_".Length..] : name;
        var underscore = title.LastIndexOf('_');
        // Drops a trailing "_" plus digits suffix. For example, "K2Node_IfThenElse_3" becomes
        // "IfThenElse", which maps to "Branch". A bare trailing "_" is dropped too, because All is
        // true on an empty suffix.
        if (underscore > 0 && title[(underscore + 1)..].All(char.IsAsciiDigit))
            title = title[..underscore];

        return title switch
        {
            "IfThenElse" => "Branch",
            "ExecutionSequence" => "Sequence",
            "DynamicCast" => "Cast",
            "CallFunction" => "Function Call",
            _ => Words(title.Replace("_", " ", StringComparison.Ordinal))
        };
    }

    private static NodeGraphKind KindOf(AssetExport export) => KindOfName(ClassName(export));

    /// <summary>
    /// The checks run in order, so a name containing both "Event" and "Function" is classed as
    /// Event.
    /// </summary>
    private static NodeGraphKind KindOfName(string name) =>
        name.Contains("Event", StringComparison.Ordinal) ? NodeGraphKind.Event :
        name.Contains("Variable", StringComparison.Ordinal) ? NodeGraphKind.Variable :
        name.Contains("IfThenElse", StringComparison.Ordinal) ||
        name.Contains("Sequence", StringComparison.Ordinal) ||
        name.Contains("Switch", StringComparison.Ordinal) ||
        name.Contains("Select", StringComparison.Ordinal) ? NodeGraphKind.Flow :
        name.Contains("Function", StringComparison.Ordinal) ||
        name.Contains("Macro", StringComparison.Ordinal) ||
        name.Contains("Cast", StringComparison.Ordinal) ? NodeGraphKind.Function :
        NodeGraphKind.Other;

    /// <summary>
    /// Treats an empty MemberName or "None" as no member.
    /// </summary>
    private static string? Member(AssetExport export, string property)
    {
        if (export.Properties.FirstOrDefault(p => p.Name == property)?.Value is StructValue reference &&
            reference.Fields.FirstOrDefault(f => f.Name == "MemberName")?.Value is ScalarValue member &&
            member.Value is string name &&
            name.Length > 0 && name != "None")
        {
            return name;
        }

        return null;
    }

    /// <summary>
    /// Returns null when the value exists but is not a string.
    /// </summary>
    private static string? Scalar(AssetExport export, string property) =>
        export.Properties.FirstOrDefault(p => p.Name == property)?.Value is ScalarValue value &&
        value.Value is string name ? name : null;

    public static string Words(string name)
    {
        // A leading lowercase 'b' before a capital is removed. For example, "bIsActive" becomes
        // "Is Active".
        if (name.Length > 1 && name[0] == 'b' && char.IsUpper(name[1]))
            name = name[1..];

        var result = new StringBuilder(name.Length + 4);
        for (var i = 0; i < name.Length; i++)
        {
            var c = name[i];
            // A space goes before a capital that follows a lowercase letter. A space also goes
            // before a capital that ends a run of capitals and starts a word, so "HTTPRequest"
            // becomes "HTTP Request". The check on result[^1] stops a second space after one
            // already in the name.
            if (i > 0 && char.IsUpper(c) && result[^1] != ' ' &&
                (char.IsLower(name[i - 1]) || (i + 1 < name.Length && char.IsLower(name[i + 1]) && char.IsUpper(name[i - 1]))))
            {
                result.Append(' ');
            }

            result.Append(c);
        }

        return result.ToString();
    }
}
