using Graft.Core.Git.Tests;
using UAssetAPI;
using UAssetAPI.ExportTypes;
using UAssetAPI.PropertyTypes.Objects;
using UAssetAPI.UnrealTypes;

namespace Graft.Cli.Tests;

/// <summary>Structural diff and merge of Unreal packages, written with the UAssetAPI stand-in, from graft's start.</summary>
public sealed class AssetCommandTests : IDisposable
{
    private const string Asset = "Content/BP_Test.uasset";
    private readonly TempRepo _repo = new();

    public AssetCommandTests() => Commit(new(), "first");

    public void Dispose() => _repo.Dispose();

    [Fact]
    public void DiffShowAndStashShowGiveStructuralChanges()
    {
        Assert.Equal(0, Graft.In(_repo, "diff", Asset).Exit);
        Write(new(Answer: 7));
        var diff = Graft.In(_repo, "diff", Asset, "--json");
        Assert.Equal(1, diff.Exit);
        Assert.Contains("Answer", diff.Out);

        Commit(new(Answer: 7, Linked: false), "second");
        var range = Graft.In(_repo, "diff", Asset, "--from", "HEAD~1", "--to", "HEAD");
        Assert.Equal(1, range.Exit);
        Assert.Contains("Answer", range.Out);
        var show = Graft.In(_repo, "show", "HEAD", Asset, "--json");
        Assert.Equal(0, show.Exit); // show and stash show present stored changes: exit 0
        Assert.Contains("then", show.Out);

        Write(new(Answer: 7, Linked: false, Greeting: "stashed"));
        _repo.Git("stash", "-q");
        var stash = Graft.In(_repo, "stash", "show", "0", Asset, "--json");
        Assert.Equal(0, stash.Exit);
        Assert.Contains("Greeting", stash.Out);

        Write(new(Answer: 7, Linked: false, Error: "stale"));
        var quiet = Graft.In(_repo, "diff", Asset);
        var all = Graft.In(_repo, "diff", Asset, "--all");
        Assert.Equal((1, 1), (quiet.Exit, all.Exit));
        Assert.DoesNotContain("ErrorMsg", quiet.Out);
        Assert.Contains("ErrorMsg", all.Out);
    }

    [Fact]
    public void DifftoolAndTextconvWorkOutsideARepository()
    {
        var folder = _repo.Root; // beside the work tree, not inside a repository
        File.WriteAllBytes(Path.Combine(folder, "old.uasset"), Package(new()));
        File.WriteAllBytes(Path.Combine(folder, "new.uasset"), Package(new(Answer: 5)));

        var difftool = Graft.At(folder, null, null, "difftool", "old.uasset", "new.uasset");
        Assert.Equal(1, difftool.Exit);
        Assert.Contains("Answer", difftool.Out);
        Assert.Equal(0, Graft.At(folder, null, null, "difftool", "old.uasset", "old.uasset").Exit);

        var text = Graft.At(folder, null, null, "textconv", "new.uasset");
        Assert.Equal(0, text.Exit);
        Assert.Contains("Answer", text.Out);
        Assert.Equal(text.Out, Graft.At(folder, null, null, "textconv", "new.uasset").Out);
    }

    [Fact]
    public void ConflictsMergeTakeAndSave()
    {
        _repo.Git("checkout", "-q", "-b", "other");
        Commit(new(Answer: 1, Greeting: "theirs"), "theirs");
        _repo.Git("checkout", "-q", "main");
        Commit(new(Answer: 2), "ours");
        _repo.GitAllowingFailure("merge", "-q", "other");

        var conflicts = Graft.In(_repo, "conflicts", "--json");
        Assert.Equal(1, conflicts.Exit);
        Assert.Contains(Asset, conflicts.Out);

        var preview = Graft.In(_repo, "merge", Asset, "--json");
        Assert.Equal(1, preview.Exit);
        Assert.Contains("Answer", preview.Out);
        Assert.Contains("Greeting", preview.Out);
        var conflict = preview.Json.GetProperty("conflicts")[0].GetProperty("path").GetString()!;

        Assert.Equal(0, Graft.In(_repo, "merge", Asset, "--take", conflict + "=theirs").Exit);
        Assert.Equal(2, Graft.In(_repo, "merge", Asset, "--take", "NoSuch=ours").Exit);
        Assert.Equal(0, Graft.In(_repo, "merge", Asset, "--take", conflict + "=theirs", "--save").Exit);
        Assert.Equal("", _repo.Git("diff", "--name-only", "--diff-filter=U"));
        Assert.Equal(0, Graft.At(_repo.Root, null, null, "difftool",
            Path.Combine(_repo.WorkTree, Asset), WriteOut(new(Answer: 1, Greeting: "theirs"))).Exit);
    }

    [Fact]
    public void AssetsThatCannotBeComparedGiveCodeFour()
    {
        _repo.Write(Asset, "not a package");
        Assert.Equal(4, Graft.In(_repo, "diff", Asset).Exit);
        _repo.Git("commit", "-qam", "broken");
        Assert.Equal(4, Graft.In(_repo, "show", "HEAD", Asset).Exit);

        _repo.Commit("Content/Lfs.uasset",
            "version https://git-lfs.github.com/spec/v1\noid sha256:" + new string('a', 64) + "\nsize 1234\n", "pointer");
        Assert.Equal(4, Graft.In(_repo, "show", "HEAD", "Content/Lfs.uasset").Exit);
    }

    private string WriteOut(Edits edits)
    {
        var path = Path.Combine(_repo.Root, Guid.NewGuid().ToString("N") + ".uasset");
        File.WriteAllBytes(path, Package(edits));
        return path;
    }

    private void Write(Edits edits)
    {
        var full = Path.Combine(_repo.WorkTree, Asset);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllBytes(full, Package(edits));
    }

    private void Commit(Edits edits, string message)
    {
        Write(edits);
        _repo.Git("add", "--", Asset);
        _repo.Git("commit", "-q", "-m", message);
    }

    private sealed record Edits(int Answer = 42, string Greeting = "hello", bool Linked = true, string Error = "");

    private static readonly Guid ThenPin = new("11111111-0000-0000-0000-000000000001");
    private static readonly Guid ExecutePin = new("11111111-0000-0000-0000-000000000002");

    /// <summary>An actor with two properties, an editor-state one, and two graph nodes whose exec pins may be linked.</summary>
    private static byte[] Package(Edits edits)
    {
        var asset = new UAsset
        {
            LegacyFileVersion = -8,
            ObjectVersion = (ObjectVersion)522,
            ObjectVersionUE5 = (ObjectVersionUE5)1009,
            CustomVersionContainer = [],
            RecordedEngineVersion = new FEngineVersion { Major = 5, Minor = 4, Patch = 1, Branch = new FString("++UE5+Release-5.4") },
        };
        FName N(string text) => new(asset, text);
        asset.Imports.Add(new Import(N("/Script/CoreUObject"), N("Package"), new FPackageIndex(0), N("/Script/Engine"), false));
        asset.Imports.Add(new Import(N("/Script/CoreUObject"), N("Class"), new FPackageIndex(-1), N("Actor"), false));
        asset.Imports.Add(new Import(N("/Script/CoreUObject"), N("Class"), new FPackageIndex(-1), N("K2Node_CallFunction"), false));
        asset.Exports.Add(new NormalExport
        {
            ObjectName = N("MyActor"),
            ClassIndex = new(-2),
            Data =
            [
                new IntPropertyData { Name = N("Answer"), Value = edits.Answer },
                new StrPropertyData { Name = N("Greeting"), Value = new FString(edits.Greeting) },
                new StrPropertyData { Name = N("ErrorMsg"), Value = new FString(edits.Error) }, // editor state
            ],
        });
        asset.Exports.Add(Node(asset, "Node_A", 2, ThenPin, "then", 1, edits.Linked ? (3, ExecutePin) : null));
        asset.Exports.Add(Node(asset, "Node_B", 3, ExecutePin, "execute", 0, edits.Linked ? (2, ThenPin) : null));
        return asset.WriteData().ToArray();
    }

    private static NormalExport Node(UAsset asset, string name, int index, Guid pin, string pinName, byte direction, (int Node, Guid Pin)? link)
        => new() { ObjectName = new FName(asset, name), ClassIndex = new(-3), OuterIndex = new(1), Data = [], Extras = Pins(asset, index, pin, pinName, direction, link) };

    /// <summary>A node's pin list as UE serializes it after the node's properties: one exec pin.</summary>
    private static byte[] Pins(UAsset asset, int owner, Guid pin, string pinName, byte direction, (int Node, Guid Pin)? link)
    {
        using var stream = new MemoryStream();
        using var w = new BinaryWriter(stream);
        void Name(string text) { w.Write(asset.AddNameReference(new FString(text))); w.Write(0); }
        void Reference(int node, Guid id) { w.Write(0); w.Write(node); w.Write(id.ToByteArray()); }
        void EmptyText() { w.Write(0); w.Write((byte)0xFF); w.Write(0); }
        w.Write(1);
        Reference(owner, pin);
        w.Write(owner);
        w.Write(pin.ToByteArray());
        Name(pinName);
        EmptyText();
        w.Write(0L); // friendly name, source index
        w.Write(direction);
        Name("exec");
        Name("None");
        w.Write(0); // sub-category object
        w.Write((byte)0); // container
        w.Write(0L); // reference, const
        w.Write(0); // member parent
        Name("None");
        w.Write(Guid.Empty.ToByteArray());
        w.Write(new byte[24]); // weak pointer, UObject wrapper, single precision, default value, autogenerated default, default object
        EmptyText();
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
        w.Flush();
        return stream.ToArray();
    }
}
