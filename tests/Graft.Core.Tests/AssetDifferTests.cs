/*
 * Tests AssetDiffer on small in-memory packages: Node makes one export of class
 * K2Node_CallFunction holding the given properties, and Package wraps exports. The differ is given
 * PropertyCategories that mark NodePosX as layout and bCommentBubbleVisible as editor state. The
 * tests check per-property change kinds, the overall DiffKind chosen from which categories
 * changed, and pin-level changes. Node and Package are internal static so ThreeWayMergerTests can
 * reuse them.
 */
using Graft.Core.Diff;
using Graft.Core.Model;

namespace Graft.Core.Tests;

public class AssetDifferTests
{
    internal static AssetExport Node(string name, params AssetProperty[] properties) => new()
    {
        ObjectName = name,
        Class = ObjectReference.Import("K2Node_CallFunction"),
        Properties = properties.ToEquatableArray(),
    };

    internal static AssetPackage Package(params AssetExport[] exports) => new() { Exports = exports.ToEquatableArray() };

    /// <summary>
    /// The first list is layout and the second editor state; the third is left empty. Changing
    /// NodePosX together with the bubble still gives LayoutOnly, so a layout change outranks an
    /// editor-state one.
    /// </summary>
    private static readonly PropertyCategories Categories = new(["NodePosX"], ["bCommentBubbleVisible"], []);

    [Fact]
    public void ReportsChangedAddedAndRemovedProperties()
    {
        var before = Package(Node("A", new("Speed", ScalarValue.Float(1)), new("Gone", ScalarValue.Int32(1))));
        var after = Package(Node("A", new("Speed", ScalarValue.Float(2)), new("New", ScalarValue.Name("x"))));

        var diff = new AssetDiffer(Categories).Diff(before, after);

        Assert.Equal(DiffKind.Changed, diff.Kind);
        // Export A is the only export. Each change is flattened to (kind, old, new) so the checks
        // do not depend on order: Speed 1→2 is Changed, Gone exists only before (Removed, New
        // null), and New exists only after (Added, Old null).
        var changes = Assert.Single(diff.Exports).Properties.Select(p => (p.Change, p.Old, p.New)).ToList();
        Assert.Contains((ChangeKind.Changed, ScalarValue.Float(1), ScalarValue.Float(2)), changes);
        // The null is cast so the tuple's element types match those of the list.
        Assert.Contains((ChangeKind.Removed, ScalarValue.Int32(1), (PropertyValue?)null), changes);
        Assert.Contains((ChangeKind.Added, (PropertyValue?)null, ScalarValue.Name("x")), changes);
    }

    [Fact]
    public void ClassifiesLayoutOnlyEditorStateOnlyAndIdentical()
    {
        var differ = new AssetDiffer(Categories);
        var basePackage = Package(Node("A", new("NodePosX", ScalarValue.Int32(0)), new("bCommentBubbleVisible", ScalarValue.Bool(false))));

        // The same package on both sides gives Identical.
        Assert.Equal(DiffKind.Identical, differ.Diff(basePackage, basePackage).Kind);
        Assert.Equal(DiffKind.LayoutOnly, differ.Diff(basePackage,
            Package(Node("A", new("NodePosX", ScalarValue.Int32(64)), new("bCommentBubbleVisible", ScalarValue.Bool(true))))).Kind);
        Assert.Equal(DiffKind.EditorStateOnly, differ.Diff(basePackage,
            Package(Node("A", new("NodePosX", ScalarValue.Int32(0)), new("bCommentBubbleVisible", ScalarValue.Bool(true))))).Kind);
        // A side carrying a FailureReason yields Unparsed rather than a property diff.
        Assert.Equal(DiffKind.Unparsed, differ.Diff(basePackage, new AssetPackage { FailureReason = "broken" }).Kind);
    }

    [Fact]
    public void ReportsPinTypeDefaultLinkAndIdentityChanges()
    {
        var target = new PinLink(ObjectReference.Export("B"), "execute");
        var oldPin = new GraphPin { Name = "then", Direction = PinDirection.Output, Category = "exec", PinId = "1" };
        // The with expression copies oldPin and changes its type, default value and pin id and
        // adds one link, so a single pin should yield several separate change parts.
        var newPin = oldPin with { Category = "int", DefaultValue = "5", PinId = "2", LinkedTo = [target] };
        var before = Package(Node("A") with { Pins = [oldPin, new GraphPin { Name = "old" }] });
        var after = Package(Node("A") with { Pins = [newPin] });

        // The differ is built without categories here. Pin "old" is gone after the edit, so it is
        // expected as a whole-pin removal.
        var pins = Assert.Single(new AssetDiffer().Diff(before, after).Exports).Pins;

        Assert.Contains(pins, p => p.Part == PinChangeKind.Type && p.Change == ChangeKind.Changed);
        Assert.Contains(pins, p => p.Part == PinChangeKind.DefaultValue && p.New != null && p.New.Contains('5'));
        Assert.Contains(pins, p => p.Part == PinChangeKind.Link && p.Change == ChangeKind.Added);
        // A changed PinId is expected as an Identity part in the EditorState category, not as a
        // content change.
        Assert.Contains(pins, p => p.Part == PinChangeKind.Identity && p.Category == ChangeCategory.EditorState);
        Assert.Contains(pins, p => p.Part == PinChangeKind.Pin && p.PinName == "old" && p.Change == ChangeKind.Removed);
    }
}
