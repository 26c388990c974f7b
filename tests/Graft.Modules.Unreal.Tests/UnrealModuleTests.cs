/*
 * Runs packages from TestPackages through the Unreal format, checking parsing, refusal of bad
 * input, diffing and three-way merging with writing back. Every test gets its bytes from
 * TestPackages.Write, varied through Edits, and parses them with the same format instance. Merge
 * results are written out as bytes and parsed again, so a value counts as merged only if it
 * survives a full round trip.
 */
using Graft.Core.Diff;
using Graft.Core.Formats;
using Graft.Core.Merge;
using Graft.Core.Model;
using Edits = Graft.Modules.Unreal.Tests.TestPackages.Edits;

namespace Graft.Modules.Unreal.Tests;

public sealed class UnrealModuleTests
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test loads its own format through
    /// a new host.
    /// </summary>
    private readonly IMergeWritingFormat _format = TestModuleBuilder.UnrealFormat();

    /// <summary>
    /// Only the format-level status is required to be Parsed. The package inside can still be
    /// Unparsed, as the plain-text test shows.
    /// </summary>
    private async Task<AssetPackage> Parse(byte[] bytes)
    {
        var result = await _format.ParseAsync(bytes, "BP_Test.uasset", CancellationToken.None);
        Assert.Equal(FormatParseStatus.Parsed, result.Status);
        return result.Package!;
    }

    [Fact]
    public async Task PackageParsesToTheModel()
    {
        var package = await Parse(TestPackages.Write());

        Assert.Equal(ParseStatus.Parsed, package.Status);
        Assert.Equal(new AssetFormatInfo
        {
            LegacyFileVersion = -8, FileVersionUE4 = 522, FileVersionUE5 = 1009,
            CustomVersions = [new CustomVersion(TestPackages.CustomKey, 3)],
            SavedByEngineVersion = new EngineVersion(5, 4, 1, 123, "++UE5+Release-5.4"),
        }, package.Format);
        // Import 1's outer is FPackageIndex(-1), which resolves to the first import,
        // /Script/Engine.
        Assert.Equal(["/Script/Engine", "Actor", "K2Node_CallFunction"], package.Imports.Select(i => i.ObjectName));
        Assert.Equal(ObjectReference.Import("/Script/Engine"), package.Imports[1].Outer);
        Assert.Equal(["MyActor", "Node_A", "Node_B"], package.Exports.Select(e => e.ObjectName));
        Assert.Equal(ObjectReference.Import("/Script/Engine", "Actor"), package.Exports[0].Class);

        var actor = ObjectReference.Import("/Script/Engine", "Actor");
        // The written values read back converted: the name Foo with number 3 becomes "Foo_2",
        // "EMode::Second" becomes "Second", and Target's index -2 becomes an ObjectValue for the
        // Actor import.
        AssetProperty[] expected =
        [
            new("Flag", ScalarValue.Bool(true)), new("Small", ScalarValue.Int8(-3)), new("Byte", ScalarValue.UInt8(7)),
            new("Short", ScalarValue.Int16(-300)), new("UShort", ScalarValue.UInt16(60000)), new("Answer", ScalarValue.Int32(42)),
            new("UInt", ScalarValue.UInt32(4_000_000_000)), new("Long", ScalarValue.Int64(-5_000_000_000)),
            new("ULong", ScalarValue.UInt64(10_000_000_000)), new("Ratio", ScalarValue.Float(1.5f)), new("Precise", ScalarValue.Double(2.25)),
            new("Greeting", ScalarValue.String("hello")), new("ErrorMsg", ScalarValue.String("")), new("Tag", ScalarValue.Name("Foo_2")),
            new("Title", ScalarValue.Text("Hi")),
            new("Mode", ScalarValue.Enum("Second")), new("Asset", ScalarValue.SoftObjectPath("/Game/X.X")),
            new("Target", new ObjectValue(actor)),
            new("Where", new StructValue("Vector", [new AssetProperty("X", ScalarValue.Float(1))])),
            new("Numbers", new ArrayValue([ScalarValue.Int32(1), ScalarValue.Int32(2)])),
            new("Names", new SetValue([ScalarValue.Name("A")])),
            new("Scores", new MapValue([new MapEntry(ScalarValue.Name("B"), ScalarValue.Int32(9))])),
            new("Fancy", new RawValue("FancyProperty", [1, 2, 3])),
        ];
        // The comparison is ordered, so the properties must come back in the order they were
        // written.
        Assert.Equal(expected, package.Exports[0].Properties);

        var then = Assert.Single(package.Exports[1].Pins);
        var execute = Assert.Single(package.Exports[2].Pins);
        Assert.Equal(("then", PinDirection.Output, "exec"), (then.Name, then.Direction, then.Category));
        // The raw link holding export 3 and ExecutePin resolves to Node_B's path under MyActor and
        // the pin name "execute".
        Assert.Equal([new PinLink(ObjectReference.Export("MyActor", "Node_B"), "execute")], then.LinkedTo);
        Assert.Equal([new PinLink(ObjectReference.Export("MyActor", "Node_A"), "then")], execute.LinkedTo);
        // The const flag lands on IsConst, not on IsWeakPointer.
        Assert.True(execute.IsConst);
        Assert.False(execute.IsWeakPointer);
    }

    [Fact]
    public async Task BytesThatAreNotAPackageAreRefusedWithAReason()
    {
        // These bytes do not start with a package tag, so parsing returns a package marked
        // Unparsed with a reason, not a failed format result.
        var package = await Parse("just some text, not a package"u8.ToArray());

        Assert.Equal(ParseStatus.Unparsed, package.Status);
        Assert.Contains("package tag", package.FailureReason);
    }

    [Fact]
    public async Task APackageCutShortAfterItsHeaderIsUnsupported()
    {
        // Cutting the bytes to the first 120 is expected to give a format-level Unsupported result
        // whose reason mentions uassetapi. This differs from the plain-text case, which returns an
        // Unparsed package.
        var result = await _format.ParseAsync(TestPackages.Write()[..120], "BP_Test.uasset", CancellationToken.None);

        Assert.Equal(FormatParseStatus.Unsupported, result.Status);
        Assert.Contains("uassetapi", result.Reason);
    }

    [Fact]
    public async Task VersionsDiffToPropertyAndLayoutChanges()
    {
        // The differ gets the format's categories, which is what places NodePosX under Layout
        // rather than Content.
        var differ = new AssetDiffer(_format.Categories);
        var original = await Parse(TestPackages.Write());

        // Edited changes Answer from 42 to 43 and NodePosX from 0 to 16, while moved changes only
        // NodePosX. A change limited to Layout gives DiffKind.LayoutOnly.
        var edited = differ.Diff(original, await Parse(TestPackages.Write(new Edits(Answer: 43, NodeAX: 16))));
        var moved = differ.Diff(original, await Parse(TestPackages.Write(new Edits(NodeAX: 16))));

        Assert.Equal(DiffKind.Changed, edited.Kind);
        Assert.Equal(
            [(ChangeKind.Changed, ScalarValue.Int32(42), ScalarValue.Int32(43), ChangeCategory.Content),
             (ChangeKind.Changed, ScalarValue.Int32(0), ScalarValue.Int32(16), ChangeCategory.Layout)],
            edited.Exports.SelectMany(e => e.Properties).OrderBy(p => p.Category)
                .Select(p => (p.Change, p.Old, p.New, p.Category)));
        Assert.Equal(DiffKind.LayoutOnly, moved.Kind);
    }

    [Fact]
    public async Task ThreeWayMergeIsWrittenBackAndReloads()
    {
        var original = await Parse(TestPackages.Write());
        var oursBytes = TestPackages.Write(new Edits(Answer: 43));
        var theirsBytes = TestPackages.Write(new Edits(Greeting: "changed", TargetPawn: true));
        // Ours changes only Answer and theirs changes Greeting and Target, so no property is
        // changed on both sides and the merge is Clean.
        var merge = new ThreeWayMerger(_format.Categories).Merge(original, await Parse(oursBytes), await Parse(theirsBytes));
        Assert.Equal(AssetMergeKind.Clean, merge.Kind);

        // The writer receives both sides' raw bytes along with the merged model and produces new
        // bytes from them.
        var written = _format.WriteMerged(oursBytes, theirsBytes, merge.Package!, CancellationToken.None);

        Assert.True(written.IsWritten, written.Problem);
        // The written bytes are parsed again, so each merged value is checked after a full round
        // trip.
        var properties = (await Parse(written.Content!)).Exports[0].Properties.ToDictionary(p => p.Name, p => p.Value);
        Assert.Equal(ScalarValue.Int32(43), properties["Answer"]);
        Assert.Equal(ScalarValue.String("changed"), properties["Greeting"]);
        // Their object reference points at an import only they had; it is added to ours.
        Assert.Equal(new ObjectValue(ObjectReference.Import("/Script/Engine", "Pawn")), properties["Target"]);
    }

    [Fact]
    public async Task MergeWriterRefusesPackagesWhoseExportsDiffer()
    {
        var oursBytes = TestPackages.Write();
        var theirsBytes = TestPackages.Write(new Edits(ExtraExport: true));

        // Theirs is passed as the merged package, but ours has three exports and theirs four. The
        // writer must report a problem rather than write anything.
        var written = _format.WriteMerged(oursBytes, theirsBytes, await Parse(theirsBytes), CancellationToken.None);

        Assert.False(written.IsWritten);
        Assert.False(string.IsNullOrEmpty(written.Problem));
    }
}
