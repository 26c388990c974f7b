/*
 * Runs graft's diff, show, stash show, merge, conflicts, difftool and textconv commands on
 * packages that TestPackages writes from Edits records. Each test starts in a temporary repository
 * whose constructor commits a default package at Content/BP_Test.uasset. Write serializes edits
 * into the work tree; Commit writes the file, stages only that path and commits. The tests check
 * exit codes and look for property names in the output. The codes seen are: 0 for no difference or
 * success, 1 for differences or remaining conflicts, 2 for a bad argument and 4 for a package that
 * cannot be read.
 */
using Graft.Core.Git.Tests;
using Graft.Modules.Unreal.Tests;
using Edits = Graft.Modules.Unreal.Tests.TestPackages.Edits;

namespace Graft.Cli.Tests;

/// <summary>Structural diff and merge of Unreal packages, written with the UAssetAPI stand-in, from graft's start.</summary>
public sealed class AssetCommandTests : IDisposable
{
    private const string Asset = "Content/BP_Test.uasset";
    private const string Added = "Content/BP_Added.uasset";
    /// <summary>
    /// Package writes go under _repo.WorkTree; extra files for difftool go under _repo.Root, which
    /// lies outside the work tree.
    /// </summary>
    private readonly TempRepo _repo = new();

    /// <summary>
    /// Every test starts from one commit holding a package with default edits.
    /// </summary>
    public AssetCommandTests() => Commit(new(), "first");

    public void Dispose() => _repo.Dispose();

    [Fact]
    public void DiffShowAndStashShowGiveStructuralChanges()
    {
        // The work tree matches HEAD, so diff exits 0.
        Assert.Equal(0, Graft.In(_repo, "diff", Asset).Exit);
        Write(new(Answer: 7));
        var diff = Graft.In(_repo, "diff", Asset, "--json");
        Assert.Equal(1, diff.Exit);
        Assert.Contains("Answer", diff.Out);

        // The second commit changes Answer and Linked, so the HEAD~1..HEAD range has differences
        // and exits 1.
        Commit(new(Answer: 7, Linked: false), "second");
        var range = Graft.In(_repo, "diff", Asset, "--from", "HEAD~1", "--to", "HEAD");
        Assert.Equal(1, range.Exit);
        Assert.Contains("Answer", range.Out);
        var show = Graft.In(_repo, "show", "HEAD", Asset, "--json");
        // Stash entry 0 is the one just pushed by git stash.
        Assert.Equal(0, show.Exit); // show and stash show present stored changes: exit 0
        Assert.Contains("then", show.Out);

        Write(new(Answer: 7, Linked: false, Greeting: "stashed"));
        _repo.Git("stash", "-q");
        var stash = Graft.In(_repo, "stash", "show", "0", Asset, "--json");
        Assert.Equal(0, stash.Exit);
        Assert.Contains("Greeting", stash.Out);

        // Only the error field differs from HEAD. Diff still exits 1, but the ErrorMsg change is
        // shown only with --all.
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
        File.WriteAllBytes(Path.Combine(folder, "old.uasset"), TestPackages.Write(new()));
        File.WriteAllBytes(Path.Combine(folder, "new.uasset"), TestPackages.Write(new(Answer: 5)));

        var difftool = Graft.At(folder, null, null, "difftool", "old.uasset", "new.uasset");
        Assert.Equal(1, difftool.Exit);
        Assert.Contains("Answer", difftool.Out);
        // Comparing a file with itself exits 0.
        Assert.Equal(0, Graft.At(folder, null, null, "difftool", "old.uasset", "old.uasset").Exit);

        var text = Graft.At(folder, null, null, "textconv", "new.uasset");
        Assert.Equal(0, text.Exit);
        Assert.Contains("Answer", text.Out);
        // Running textconv twice gives the same output.
        Assert.Equal(text.Out, Graft.At(folder, null, null, "textconv", "new.uasset").Out);
    }

    [Fact]
    public void ConflictsMergeTakeAndSave()
    {
        // Both branches add BP_Added with different Answer values, and both change BP_Test. Theirs
        // sets Answer 1 and Greeting "theirs"; ours sets Answer 2. Merging other then leaves both
        // files conflicted.
        _repo.Git("checkout", "-q", "-b", "other");
        Write(new(Answer: 3), Added);
        _repo.Git("add", "--", Added);
        Commit(new(Answer: 1, Greeting: "theirs"), "theirs");
        _repo.Git("checkout", "-q", "main");
        Write(new(Answer: 4), Added);
        _repo.Git("add", "--", Added);
        Commit(new(Answer: 2), "ours");
        _repo.GitAllowingFailure("merge", "-q", "other");

        // Added on both sides: the merge has no base to read.
        var added = Graft.In(_repo, "merge", Added, "--json");
        Assert.Equal(1, added.Exit);
        Assert.Contains("Answer", added.Out);
        // The BP_Added conflict is settled with theirs and staged, so only BP_Test stays unmerged.
        _repo.Git("checkout", "--theirs", "--", Added);
        _repo.Git("add", "--", Added);

        var conflicts = Graft.In(_repo, "conflicts", "--json");
        // conflicts exits 1 while any unmerged path is left.
        Assert.Equal(1, conflicts.Exit);
        Assert.Contains(Asset, conflicts.Out);

        var preview = Graft.In(_repo, "merge", Asset, "--json");
        Assert.Equal(1, preview.Exit);
        Assert.Contains("Answer", preview.Out);
        Assert.Contains("Greeting", preview.Out);
        // The first conflict's path from the preview is reused as the key of --take.
        var conflict = preview.Json.GetProperty("conflicts")[0].GetProperty("path").GetString()!;

        // Without --save the resolution is only checked (exit 0). An unknown path gives 2. With
        // --save the result is written and staged, so git lists no unmerged paths.
        Assert.Equal(0, Graft.In(_repo, "merge", Asset, "--take", conflict + "=theirs").Exit);
        Assert.Equal(2, Graft.In(_repo, "merge", Asset, "--take", "NoSuch=ours").Exit);
        Assert.Equal(0, Graft.In(_repo, "merge", Asset, "--take", conflict + "=theirs", "--save").Exit);
        Assert.Equal("", _repo.Git("diff", "--name-only", "--diff-filter=U"));
        // The saved package matches a freshly written theirs package: Answer 1 from the taken
        // conflict and Greeting from theirs' side.
        Assert.Equal(0, Graft.At(_repo.Root, null, null, "difftool",
            Path.Combine(_repo.WorkTree, Asset), WriteOut(new(Answer: 1, Greeting: "theirs"))).Exit);
    }

    [Fact]
    public void AssetsThatCannotBeComparedGiveCodeFour()
    {
        // Plain text in place of a package cannot be compared, in the work tree or in a commit, so
        // both commands give 4.
        _repo.Write(Asset, "not a package");
        Assert.Equal(4, Graft.In(_repo, "diff", Asset).Exit);
        _repo.Git("commit", "-qam", "broken");
        Assert.Equal(4, Graft.In(_repo, "show", "HEAD", Asset).Exit);

        // A committed Git LFS pointer holds no package bytes, so show gives 4 for it too.
        _repo.Commit("Content/Lfs.uasset",
            "version https://git-lfs.github.com/spec/v1\noid sha256:" + new string('a', 64) + "\nsize 1234\n", "pointer");
        Assert.Equal(4, Graft.In(_repo, "show", "HEAD", "Content/Lfs.uasset").Exit);
    }

    private string WriteOut(Edits edits)
    {
        // A random name gives every call its own file outside the work tree.
        var path = Path.Combine(_repo.Root, Guid.NewGuid().ToString("N") + ".uasset");
        File.WriteAllBytes(path, TestPackages.Write(edits));
        return path;
    }

    private void Write(Edits edits, string path = Asset)
    {
        var full = Path.Combine(_repo.WorkTree, path);
        // Content/ may not exist yet, so it is created before writing.
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllBytes(full, TestPackages.Write(edits));
    }

    private void Commit(Edits edits, string message)
    {
        Write(edits);
        // Only BP_Test is staged here; other files, such as BP_Added, must be added by the caller.
        _repo.Git("add", "--", Asset);
        _repo.Git("commit", "-q", "-m", message);
    }
}
