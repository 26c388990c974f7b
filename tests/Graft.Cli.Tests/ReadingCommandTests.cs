/*
 * Runs graft's reading and informational commands from the built program, as a user would. They
 * run against a temporary repository with two commits of a.txt: "first", then "second fix", which
 * appends "three". Tests check exit codes and look for expected text in the plain or JSON output.
 * Several run in folders outside any repository to show which commands need one. The codes seen
 * are: 0 for success, 1 when a diff finds differences, 2 for command-line errors and 3 when there
 * is no repository.
 */
using Graft.Core.Git.Tests;

namespace Graft.Cli.Tests;

public sealed class ReadingCommandTests : IDisposable
{
    private readonly TempRepo _repo = new();

    public ReadingCommandTests()
    {
        // The log and diff assertions rely on these two commits and their subjects.
        _repo.Commit("a.txt", "one\ntwo\n", "first");
        _repo.Commit("a.txt", "one\ntwo\nthree\n", "second fix");
    }

    public void Dispose() => _repo.Dispose();

    [Fact]
    public void HelpVersionAndGitInstancesNeedNoRepository()
    {
        // A new temporary folder outside any repository.
        var outside = Directory.CreateTempSubdirectory("graft-none-").FullName;
        var help = Graft.At(outside, null, null, "help");
        Assert.Equal(0, help.Exit);
        Assert.Contains("graft status", help.Out);

        var version = Graft.At(outside, null, null, "version", "--json");
        Assert.Equal((0, "version"), (version.Exit, version.Json.GetProperty("command").GetString()));

        var instances = Graft.At(outside, null, null, "git-instances", "--json");
        Assert.Equal(0, instances.Exit);
        Assert.Contains("git", instances.Out);
    }

    [Fact]
    public void StatusAndBranchesInTextAndJson()
    {
        _repo.Write("a.txt", "changed\n");
        _repo.Write("new.txt", "x");

        var status = Graft.In(_repo, "status", "--json");
        Assert.Equal(0, status.Exit);
        // Maps each reported path to its state string.
        var states = status.Json.GetProperty("files").EnumerateArray()
            .ToDictionary(f => f.GetProperty("path").GetString()!, f => f.GetProperty("state").GetString());
        Assert.Equal("modified", states["a.txt"]);
        Assert.Equal("untracked", states["new.txt"]);
        Assert.Contains("a.txt", Graft.In(_repo, "status").Out);

        var branches = Graft.In(_repo, "branches", "--json", "--pretty");
        Assert.Equal(0, branches.Exit);
        Assert.Contains("main", branches.Out);
        // With --pretty the JSON spans several lines, so a newline appears inside the trimmed
        // output.
        Assert.Contains('\n', branches.Out.Trim());
    }

    [Fact]
    public void LogFiltersAndPaging()
    {
        // A third commit touching only b.txt, so the full log reads newest first: "add b,second
        // fix,first".
        _repo.Commit("b.txt", "b", "add b");
        // Local helper that joins the subjects of a --json log with commas; an empty log gives "".
        string Subjects(params string[] args) => string.Join(",", Graft.In(_repo, ["log", "--json", .. args]).Json
            .GetProperty("commits").EnumerateArray().Select(c => c.GetProperty("subject").GetString()));

        Assert.Equal("add b,second fix,first", Subjects());
        Assert.Equal("second fix", Subjects("--grep", "fix"));
        // --path with --follow keeps only the commits that touched a.txt.
        Assert.Equal("second fix,first", Subjects("--path", "a.txt", "--follow"));
        // Skipping the newest commit and taking one leaves "second fix".
        Assert.Equal("second fix", Subjects("--limit", "1", "--skip", "1"));
        Assert.Equal("", Subjects("--author", "nobody-here"));
    }

    [Fact]
    public void ShowAndDiff()
    {
        var show = Graft.In(_repo, "show", "HEAD", "--json");
        Assert.Equal(0, show.Exit);
        Assert.Contains("a.txt", show.Out);
        Assert.Contains("three", Graft.In(_repo, "show", "HEAD", "a.txt").Out);

        // The work tree is clean, so diff exits 0. Shrinking the file to "one" then gives exit 1,
        // with the removed "two" in the output.
        Assert.Equal(0, Graft.In(_repo, "diff", "a.txt").Exit);
        _repo.Write("a.txt", "one\n");
        var diff = Graft.In(_repo, "diff", "a.txt", "--json");
        Assert.Equal(1, diff.Exit);
        Assert.Contains("two", diff.Out);
        Assert.Equal(1, Graft.In(_repo, "diff", "a.txt", "--from", "HEAD~1", "--to", "HEAD").Exit);
    }

    [Fact]
    public void BlameReflogAndHunks()
    {
        var blame = Graft.In(_repo, "blame", "a.txt", "--json");
        Assert.Equal(0, blame.Exit);
        // The blame output carries the committing author's name.
        Assert.Contains("Test One", blame.Out);
        Assert.Contains("second fix", Graft.In(_repo, "reflog").Out);

        // "four" first shows as an unstaged hunk, and after git add as a staged one.
        _repo.Write("a.txt", "one\ntwo\nthree\nfour\n");
        Assert.Contains("four", Graft.In(_repo, "hunks", "a.txt").Out);
        _repo.Git("add", "a.txt");
        var staged = Graft.In(_repo, "hunks", "a.txt", "--staged", "--json");
        Assert.Equal(0, staged.Exit);
        Assert.Contains("four", staged.Out);
    }

    [Fact]
    public void StashTagsAndOperationStates()
    {
        // The stash and tag are made with git directly, so graft is only reading them.
        _repo.Write("a.txt", "stashed\n");
        _repo.Git("stash", "push", "-m", "wip");
        _repo.Git("tag", "v1");

        Assert.Contains("wip", Graft.In(_repo, "stash", "list").Out);
        Assert.Contains("a.txt", Graft.In(_repo, "stash", "show", "0").Out);
        Assert.Contains("v1", Graft.In(_repo, "tag", "list", "--json").Out);
        // With no merge, rebase or bisect in progress, these status commands exit 0. The rebase
        // plan for HEAD~1 lists the single commit as "pick".
        Assert.Equal(0, Graft.In(_repo, "conflicts").Exit);
        Assert.Equal(0, Graft.In(_repo, "rebase", "status").Exit);
        Assert.Contains("\"action\":\"pick\"", Graft.In(_repo, "rebase", "plan", "HEAD~1", "--json").Out);
        Assert.Equal(0, Graft.In(_repo, "bisect", "status").Exit);
        Assert.Equal(0, Graft.In(_repo, "submodule", "list", "--json").Exit);
    }

    [Fact]
    public void TextconvDifftoolAndClone()
    {
        var outside = Directory.CreateTempSubdirectory("graft-files-").FullName;
        File.WriteAllText(Path.Combine(outside, "old.txt"), "a\nb\n");
        File.WriteAllText(Path.Combine(outside, "new.txt"), "a\nc\n");

        Assert.Equal(0, Graft.At(outside, null, null, "textconv", "old.txt").Exit);
        var difftool = Graft.At(outside, null, null, "difftool", "old.txt", "new.txt");
        Assert.Equal(1, difftool.Exit);
        Assert.Contains("c", difftool.Out);

        // The repository's environment is passed on so git sees the same configuration. A second
        // clone into the existing "copy" folder fails.
        var clone = Graft.At(outside, _repo.Environment, null, "clone", _repo.WorkTree, "copy", "--json");
        Assert.Equal(0, clone.Exit);
        Assert.True(File.Exists(Path.Combine(outside, "copy", "a.txt")));
        Assert.NotEqual(0, Graft.At(outside, _repo.Environment, null, "clone", _repo.WorkTree, "copy").Exit);
    }

    [Fact]
    public void CommandLineErrorsAndNoRepository()
    {
        var outside = Directory.CreateTempSubdirectory("graft-none-").FullName;
        // An unknown command, --pretty without --json and blame without a path each exit 2; status
        // outside a repository exits 3.
        Assert.Equal(2, Graft.In(_repo, "no-such-command").Exit);
        Assert.Equal(2, Graft.In(_repo, "status", "--pretty").Exit);
        Assert.Equal(2, Graft.In(_repo, "blame").Exit);
        Assert.Equal(3, Graft.At(outside, null, null, "status").Exit);
    }
}
