/*
 * Builds Unreal package bytes for the format tests and loads the Unreal format the way a
 * ModuleHost registers it. Write assembles a UAsset in memory with a fixed set of imports and one
 * actor export that has a property of every kind. It adds two graph node exports whose binary pin
 * lists are written by hand, then serializes the asset. Each Edits field switches one difference
 * on, so two calls with different Edits give two versions of the same package for diff and merge
 * tests.
 */
using Graft.Application.Modules;
using Graft.Application.Settings;
using Graft.Core.Formats;
using Microsoft.Extensions.Logging.Abstractions;
using UAssetAPI;
using UAssetAPI.ExportTypes;
using UAssetAPI.PropertyTypes.Objects;
using UAssetAPI.PropertyTypes.Structs;
using UAssetAPI.UnrealTypes;

namespace Graft.Modules.Unreal.Tests;

/// <summary>The module registered the way the host does it: Configure on a builder, its formats in a FormatRegistry.</summary>
/// <summary>The Unreal format as the programs get it: the built-in module loaded by a <see cref="ModuleHost"/>.</summary>
internal static class TestModuleBuilder
{
    /// <summary>
    /// Each call creates a fresh temporary data folder and a host holding only the Unreal module.
    /// Reload must run before the registry is searched.
    /// </summary>
    public static IMergeWritingFormat UnrealFormat()
    {
        var data = Directory.CreateTempSubdirectory("graft-unreal-").FullName;
        var host = new ModuleHost(new FormatRegistry([], null), [new UnrealModule()], data,
            new UserSettingsStore(data, NullLogger<UserSettingsStore>.Instance), NullLoggerFactory.Instance);
        host.Reload();
        // The lookup is by a .uasset path. The cast throws if the format found is not a
        // merge-writing one, and the ! means a missing format is not checked here.
        return (IMergeWritingFormat)host.Registry.Find("Content/BP_Test.uasset")!;
    }
}

/// <summary>Packages written with the UAssetAPI stand-in: an actor with one property of each kind, an editor-state one, and two graph nodes whose exec pins may be linked.</summary>
internal static class TestPackages
{
    /// <summary>
    /// The parse test expects this key back with version 3 in the package's CustomVersions.
    /// </summary>
    public static readonly Guid CustomKey = new("375EC13C-06E4-48FB-B500-84F0262A717E");
    /// <summary>
    /// ThenPin belongs to Node_A and ExecutePin to Node_B. Each node's link names the other node's
    /// pin by its Guid.
    /// </summary>
    public static readonly Guid ThenPin = new("11111111-0000-0000-0000-000000000001");
    public static readonly Guid ExecutePin = new("11111111-0000-0000-0000-000000000002");

    /// <summary>
    /// With the defaults, Write produces the baseline package: Answer 42, Greeting "hello", Node_A
    /// at X 0, Target on the Actor import, three exports, and the two pins linked.
    /// </summary>
    public sealed record Edits(int Answer = 42, string Greeting = "hello", int NodeAX = 0, bool TargetPawn = false, bool ExtraExport = false,
        bool Linked = true, string Error = "");

    public static byte[] Write(Edits? edits = null)
    {
        // Passing null gives the same bytes as passing new Edits().
        edits ??= new Edits();
        var asset = new UAsset
        {
            LegacyFileVersion = -8,
            ObjectVersion = (ObjectVersion)522,
            ObjectVersionUE5 = (ObjectVersionUE5)1009,
            CustomVersionContainer = [new CustomVersion(CustomKey, 3)],
            RecordedEngineVersion = new FEngineVersion { Major = 5, Minor = 4, Patch = 1, Changelist = 123, Branch = new FString("++UE5+Release-5.4") },
        };
        // Every FName is built against this asset, so its text goes into the asset's own name map.
        FName N(string text, int number = 0) => new(asset, text, number);
        asset.Imports.Add(new Import(N("/Script/CoreUObject"), N("Package"), new FPackageIndex(0), N("/Script/Engine"), false));
        // Negative package indexes count imports from -1, so the outer -1 is the /Script/Engine
        // package import and the class index -2 used below is the Actor import.
        asset.Imports.Add(new Import(N("/Script/CoreUObject"), N("Class"), new FPackageIndex(-1), N("Actor"), false));
        asset.Imports.Add(new Import(N("/Script/CoreUObject"), N("Class"), new FPackageIndex(-1), N("K2Node_CallFunction"), false));
        if (edits.TargetPawn)
        {
            // The Pawn import is added only when TargetPawn is set, so it becomes import -4, which
            // Target then points at.
            asset.Imports.Add(new Import(N("/Script/CoreUObject"), N("Class"), new FPackageIndex(-1), N("Pawn"), false));
        }

        // P sets the property's name and returns the same object, so each entry in the Data list
        // can be named inline.
        T P<T>(string name, T property) where T : PropertyData
        {
            property.Name = N(name);
            return property;
        }
        asset.Exports.Add(new NormalExport
        {
            ObjectName = N("MyActor"),
            ClassIndex = new(-2),
            Data =
            [
                P("Flag", new BoolPropertyData { Value = true }),
                P("Small", new Int8PropertyData { Value = -3 }),
                P("Byte", new BytePropertyData { Value = 7 }),
                P("Short", new Int16PropertyData { Value = -300 }),
                P("UShort", new UInt16PropertyData { Value = 60000 }),
                P("Answer", new IntPropertyData { Value = edits.Answer }),
                P("UInt", new UInt32PropertyData { Value = 4_000_000_000 }),
                P("Long", new Int64PropertyData { Value = -5_000_000_000 }),
                P("ULong", new UInt64PropertyData { Value = 10_000_000_000 }),
                P("Ratio", new FloatPropertyData { Value = 1.5f }),
                P("Precise", new DoublePropertyData { Value = 2.25 }),
                P("Greeting", new StrPropertyData { Value = new FString(edits.Greeting) }),
                P("ErrorMsg", new StrPropertyData { Value = new FString(edits.Error) }), // editor state
                P("Tag", new NamePropertyData { Value = N("Foo", 3) }),
                P("Title", new TextPropertyData { Value = new FString("Hi") }),
                P("Mode", new EnumPropertyData { EnumType = N("EMode"), Value = N("EMode::Second") }),
                P("Asset", new SoftObjectPropertyData { Value = new FString("/Game/X.X") }),
                P("Target", new ObjectPropertyData { Value = new FPackageIndex(edits.TargetPawn ? -4 : -2) }),
                P("Where", new StructPropertyData { StructType = N("Vector"), Value = [P("X", new FloatPropertyData { Value = 1 })] }),
                P("Numbers", new ArrayPropertyData { ArrayType = N("IntProperty"), Value = [new IntPropertyData { Value = 1 }, new IntPropertyData { Value = 2 }] }),
                P("Names", new SetPropertyData { ArrayType = N("NameProperty"), Value = [new NamePropertyData { Value = N("A") }] }),
                P("Scores", new MapPropertyData { Keys = [new NamePropertyData { Value = N("B") }], Values = [new IntPropertyData { Value = 9 }] }),
                P("Fancy", new UnknownPropertyData { SerializingPropertyType = new FString("FancyProperty"), Value = [1, 2, 3] }),
            ],
        });
        // Positive indexes count exports from 1: MyActor is 1, Node_A is 2 and Node_B is 3.
        // Node_A's link therefore names export 3 with ExecutePin, and Node_B's link names export 2
        // with ThenPin. Direction 1 is read back as an output pin and 0 as an input pin.
        asset.Exports.Add(Node(asset, "Node_A", 2, edits.NodeAX, ThenPin, "then", 1, isConst: false, edits.Linked ? (3, ExecutePin) : null));
        asset.Exports.Add(Node(asset, "Node_B", 3, 0, ExecutePin, "execute", 0, isConst: true, edits.Linked ? (2, ThenPin) : null));
        if (edits.ExtraExport)
        {
            // The extra export makes the export list differ from the baseline, which the merge
            // writer must refuse.
            asset.Exports.Add(new NormalExport { ObjectName = N("Extra"), ClassIndex = new(-2) });
        }
        // All names used by the pin tails have already been added through AddNameReference during
        // the Node calls above, so the name map is complete when WriteData serializes it.
        return asset.WriteData().ToArray();
    }

    /// <summary>
    /// ClassIndex -3 is the K2Node_CallFunction import and OuterIndex 1 is MyActor. The node's only
    /// property is NodePosX, and the diff tests expect a change to it to be classified as Layout.
    /// </summary>
    private static NormalExport Node(UAsset asset, string name, int index, int x, Guid pin, string pinName, byte direction, bool isConst, (int Node, Guid Pin)? link)
        => new()
        {
            ObjectName = new FName(asset, name),
            ClassIndex = new(-3),
            OuterIndex = new(1),
            Data = [new IntPropertyData { Name = new FName(asset, "NodePosX"), Value = x }],
            Extras = PinTail(asset, index, pin, pinName, direction, isConst, link),
        };

    /// <summary>A node's pin list as UE serializes it after the node's properties: one pin, linked or not.</summary>
    private static byte[] PinTail(UAsset asset, int owner, Guid pin, string pinName, byte direction, bool isConst, (int Node, Guid Pin)? link)
    {
        using var stream = new MemoryStream();
        using var w = new BinaryWriter(stream);
        // Name writes the index that AddNameReference returns, followed by a zero. Reference
        // writes a zero, the export number and the pin's Guid bytes.
        void Name(string text) { w.Write(asset.AddNameReference(new FString(text))); w.Write(0); }
        void Reference(int node, Guid id) { w.Write(0); w.Write(node); w.Write(id.ToByteArray()); }
        void EmptyText() { w.Write(0); w.Write((byte)0xFF); w.Write(0); }
        w.Write(1);
        Reference(owner, pin);
        w.Write(owner);
        w.Write(pin.ToByteArray());
        Name(pinName);
        EmptyText();
        w.Write(0);
        w.Write(0);
        w.Write(direction);
        Name("exec");
        Name("None");
        w.Write(0); // sub-category object
        w.Write((byte)0); // container
        w.Write(0); // reference
        // The const flag must sit at exactly this point in the sequence: the parse test checks
        // that it is read as IsConst and not as IsWeakPointer.
        w.Write(isConst ? 1 : 0);
        w.Write(0); // member parent
        Name("None");
        w.Write(Guid.Empty.ToByteArray());
        w.Write(0); // weak pointer
        w.Write(0); // UObject wrapper
        w.Write(0); // single precision
        w.Write(0); // default value
        w.Write(0); // autogenerated default
        w.Write(0); // default object
        EmptyText();
        // The link count is 0 or 1, and a Reference follows only when there is a link. With Linked
        // false, each pin ends up with no links.
        w.Write(link is null ? 0 : 1);
        if (link is { } l)
        {
            Reference(l.Node, l.Pin);
        }

        w.Write(0); // sub-pins
        w.Write(1); // no parent pin
        w.Write(1); // no pass-through pin
        w.Write(Guid.Empty.ToByteArray());
        w.Write(0u); // flags
        // Flush pushes the writer's buffered bytes into the stream before ToArray copies them.
        w.Flush();
        return stream.ToArray();
    }
}
