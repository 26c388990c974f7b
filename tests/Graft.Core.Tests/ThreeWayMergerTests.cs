/*
 * Tests ThreeWayMerger on one-export packages in which only Speed and Health vary, with the
 * arguments in base, ours, theirs order. Edits to different properties combine. Both sides
 * changing Speed differently gives one BothChanged conflict, which a resolution map keyed by the
 * conflict's path settles. A failed side makes the merge Unmergeable.
 */
using Graft.Core.Merge;
using Graft.Core.Model;
using static Graft.Core.Tests.AssetDifferTests;

namespace Graft.Core.Tests;

public class ThreeWayMergerTests
{
    private static Dictionary<string, PropertyValue> Props(AssetMerge merge) =>
        merge.Package!.Exports.Single().Properties.ToDictionary(p => p.Name, p => p.Value);

    private static AssetPackage Values(int speed, int health) =>
        Package(Node("A", new("Speed", ScalarValue.Int32(speed)), new("Health", ScalarValue.Int32(health))));

    [Fact]
    public void MergesEditsToDifferentPropertiesCleanly()
    {
        // Ours changes Speed 1→2 and theirs Health 10→20, so the result holds 2 and 20.
        var merge = new ThreeWayMerger().Merge(Values(1, 10), Values(2, 10), Values(1, 20));

        Assert.Equal(AssetMergeKind.Clean, merge.Kind);
        Assert.Equal((ScalarValue.Int32(2), ScalarValue.Int32(20)), (Props(merge)["Speed"], Props(merge)["Health"]));
    }

    [Fact]
    public void ReportsBothChangedAndTakesTheChosenSide()
    {
        var merger = new ThreeWayMerger();
        var merge = merger.Merge(Values(1, 10), Values(2, 10), Values(3, 10));

        var conflict = Assert.Single(merge.Conflicts);
        Assert.Equal(AssetMergeKind.Conflicted, merge.Kind);
        Assert.Equal(ConflictKind.BothChanged, conflict.Kind);
        Assert.Equal(1, merge.UnresolvedCount);

        // Merging again with that path mapped to Theirs leaves nothing unresolved and takes
        // theirs' Speed of 3.
        var resolved = merger.Merge(Values(1, 10), Values(2, 10), Values(3, 10),
            new Dictionary<string, MergeSide> { [conflict.Path.Value] = MergeSide.Theirs });
        Assert.Equal(0, resolved.UnresolvedCount);
        Assert.Equal(ScalarValue.Int32(3), Props(resolved)["Speed"]);
    }

    [Fact]
    public void RefusesAnUnparsedSide()
    {
        var merge = new ThreeWayMerger().Merge(Values(1, 10), new AssetPackage { FailureReason = "broken" }, Values(1, 10));

        Assert.Equal(AssetMergeKind.Unmergeable, merge.Kind);
    }
}
