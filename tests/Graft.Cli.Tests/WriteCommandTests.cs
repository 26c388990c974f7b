/*
 * Runs the CLI's write commands against a temporary repository that starts with one commit of
 * a.txt, whose hash is kept in _first, and verifies each outcome with plain git. The tests cover
 * commit and amend, branches and switching, hunk and line staging, stash, tags, cherry-pick and
 * revert, undo, rebase plans, bisect and submodules. Discarding, dropping a stash, deleting a tag
 * and undo exit 2 without --yes and act only with it. Conflicts exit 1. Refusals such as a dirty
 * tree before a rebase exit 3.
 */
using System.Text.Json.Nodes;
using Graft.Core.Git.Tests;

namespace Graft.Cli.Tests;

public sealed class WriteCommandTests : IDisposable
{
    private readonly TempRepo _repo = new();
    private readonly string _first;

    public WriteCommandTests() => _first = _repo.Commit("a.txt", "one\n", "first");

    public void Dispose() => _repo.Dispose();

    /// <summary>
    /// Trims git's trailing newline so results compare directly with literals.
    /// </summary>
    private string Git(params string[] args) => _repo.Git(args).Trim();

    /// <summary>
    /// Commit subjects newest first, joined by commas, e.g. "add b,first".
    /// </summary>
    private string Subjects() => Git("log", "--format=%s").ReplaceLineEndings(",");

    [Fact]
    public void CommitAndAmend()
    {
        // With nothing staged, commit exits 1.
        Assert.Equal(1, Graft.In(_repo, "commit", "-m", "empty").Exit);
        _repo.Write("b.txt", "b\n");
        _repo.Git("add", "b.txt");

        var commit = Graft.In(_repo, "commit", "-m", "add b", "--json");
        Assert.Equal((0, "committed"), (commit.Exit, commit.Json.GetProperty("status").GetString()));
        Assert.Equal(0, Graft.In(_repo, "commit", "--amend", "-m", "add b, renamed").Exit);
        Assert.Equal("add b, renamed,first", Subjects());
        // The amend keeps b.txt committed, so the work tree is clean.
        Assert.Equal("", Git("status", "--porcelain"));
    }

    [Fact]
    public void BranchCreateAndSwitchLocalAndRemote()
    {
        _repo.Commit("a.txt", "two\n", "second");
        // --from HEAD~1 creates feat at the first commit and switches to it, as the next check
        // shows.
        Assert.Equal(0, Graft.In(_repo, "branch", "create", "feat", "--from", "HEAD~1").Exit);
        Assert.Equal(("feat", _first), (Git("branch", "--show-current"), Git("rev-parse", "HEAD")));

        var back = Graft.In(_repo, "switch", "main", "--json");
        Assert.Equal((0, "done"), (back.Exit, back.Json.GetProperty("status").GetString()));
        Assert.Equal("main", Git("branch", "--show-current"));

        // The repository is added as its own origin, so a fetch yields origin/feat without a
        // second repository.
        _repo.Git("remote", "add", "origin", _repo.WorkTree);
        _repo.Git("fetch", "-q", "origin");
        // With local feat deleted, switching to origin/feat creates a local feat that tracks it,
        // as the upstream check shows.
        _repo.Git("branch", "-D", "feat");
        Assert.Equal(0, Graft.In(_repo, "switch", "origin/feat").Exit);
        Assert.Equal("origin/feat", Git("rev-parse", "--abbrev-ref", "feat@{upstream}"));
    }

    [Fact]
    public void StageUnstageAndDiscardHunksAndLines()
    {
        var ten = string.Concat(Enumerable.Range(1, 10).Select(i => $"l{i}\n"));
        _repo.Commit("a.txt", ten, "ten");
        // The l1 edit and the l9 replacement are far enough apart to form two hunks under three
        // lines of context.
        _repo.Write("a.txt", ten.Replace("l1\n", "l1 x\n").Replace("l9\n", "l9 y\nl9b\n"));

        // Hunks are numbered from 1; hunk 2 is the l9 change, so +l9b appears in the cached diff.
        Assert.Equal(0, Graft.In(_repo, "stage", "a.txt", "--hunk", "2").Exit);
        Assert.Contains("+l9b", Git("diff", "--cached"));
        // In the index only the l9 change is staged, so there it is hunk 1, and unstaging it
        // empties the cached diff.
        Assert.Equal(0, Graft.In(_repo, "unstage", "a.txt", "--hunk", "1", "--json").Exit);
        Assert.Equal("", Git("diff", "--cached"));

        // Hunk 2 reads l6 l7 l8 -l9 +l9 y +l9b l10: lines 4-5 replace l9 without adding l9b.
        Assert.Equal(0, Graft.In(_repo, "stage", "a.txt", "--lines", "2:4-5").Exit);
        var staged = Git("diff", "--cached");
        Assert.Contains("+l9 y", staged);
        Assert.DoesNotContain("l9b", staged);

        // Without --yes, discard exits 2 and changes nothing; with --yes, hunk 1 (the l1 edit) is
        // reverted on disk, and the unstaged l9b line stays.
        Assert.Equal(2, Graft.In(_repo, "discard", "a.txt", "--hunk", "1").Exit);
        Assert.Equal(0, Graft.In(_repo, "discard", "a.txt", "--hunk", "1", "--yes").Exit);
        Assert.StartsWith("l1\n", File.ReadAllText(Path.Combine(_repo.WorkTree, "a.txt")));
        Assert.Contains("+l9b", Git("diff"));
    }

    [Fact]
    public void StashPushApplyPopAndDrop()
    {
        _repo.Write("a.txt", "changed\n");
        _repo.Write("u.txt", "new\n");
        // -u takes untracked u.txt along, so both changes are stashed and status is clean.
        Assert.Equal(0, Graft.In(_repo, "stash", "push", "-m", "wip", "-u").Exit);
        Assert.Equal(("", "stash@{0}: On main: wip"), (Git("status", "--porcelain"), Git("stash", "list")));

        // apply restores both files and keeps the stash entry.
        Assert.Equal(0, Graft.In(_repo, "stash", "apply").Exit);
        Assert.Equal("M a.txt\n?? u.txt", Git("status", "--porcelain"));
        // The u.txt pathspec stashes only that file and leaves the a.txt edit; the new entry
        // becomes stash@{0} and wip moves to stash@{1}.
        Assert.Equal(0, Graft.In(_repo, "stash", "push", "u.txt", "-u").Exit);
        Assert.Equal("M a.txt", Git("status", "--porcelain"));
        // Popping index 0 restores u.txt and removes that entry, so wip is back at stash@{0}.
        Assert.Equal(0, Graft.In(_repo, "stash", "pop", "0", "--json").Exit);
        Assert.Equal("stash@{0}: On main: wip", Git("stash", "list"));

        _repo.Write("a.txt", "other\n");
        File.Delete(Path.Combine(_repo.WorkTree, "u.txt"));
        // Committing a different a.txt makes popping wip conflict; the conflicted pop exits 1 and
        // keeps the entry for the drop below.
        _repo.Git("commit", "-qam", "other");
        var conflict = Graft.In(_repo, "stash", "pop", "--json");
        Assert.Equal((1, "conflicts"), (conflict.Exit, conflict.Json.GetProperty("status").GetString()));
        // drop without --yes exits 2 and leaves the entry.
        Assert.Equal(2, Graft.In(_repo, "stash", "drop", "0").Exit);
        Assert.Equal(0, Graft.In(_repo, "stash", "drop", "0", "--yes").Exit);
        Assert.Equal("", Git("stash", "list"));
    }

    [Fact]
    public void TagCreateAndDelete()
    {
        _repo.Commit("a.txt", "two\n", "second");
        Assert.Equal(0, Graft.In(_repo, "tag", "create", "v1").Exit);
        // A message makes v0 an annotated tag object that points at the first commit.
        Assert.Equal(0, Graft.In(_repo, "tag", "create", "v0", "HEAD~1", "-m", "old one", "--json").Exit);
        Assert.Equal(("tag", _first), (Git("cat-file", "-t", "v0"), Git("rev-parse", "v0^{commit}")));

        // Deleting needs --yes; without it exit is 2 and v1 remains.
        Assert.Equal(2, Graft.In(_repo, "tag", "delete", "v1").Exit);
        Assert.Equal(0, Graft.In(_repo, "tag", "delete", "v1", "--yes").Exit);
        Assert.Equal("v0", Git("tag"));
    }

    [Fact]
    public void CherryPickAndRevertWithConflictsAndMainline()
    {
        _repo.Git("checkout", "-qb", "side");
        _repo.Commit("s.txt", "s\n", "side s");
        _repo.Commit("a.txt", "side\n", "side a");
        _repo.Git("checkout", "-q", "main");
        _repo.Commit("a.txt", "main\n", "main a");

        // side~1 only adds s.txt and applies cleanly; side edits a.txt, which main also changed,
        // so it stops with a.txt listed as a conflict.
        Assert.Equal(0, Graft.In(_repo, "cherry-pick", "side~1").Exit);
        var conflict = Graft.In(_repo, "cherry-pick", "side", "--json");
        Assert.Equal((1, "a.txt"), (conflict.Exit, conflict.Json.GetProperty("conflicts")[0].GetString()));
        _repo.Git("add", "a.txt");
        // After git add, --continue commits the pick with its original subject.
        Assert.Equal(0, Graft.In(_repo, "cherry-pick", "--continue").Exit);
        Assert.Equal("side a,side s,main a,first", Subjects());

        var head = Git("rev-parse", "HEAD");
        // HEAD~2 is "main a"; reverting it conflicts, exit 1, and --abort restores the same HEAD
        // and a clean tree.
        Assert.Equal(1, Graft.In(_repo, "revert", "HEAD~2").Exit);
        Assert.Equal(0, Graft.In(_repo, "revert", "--abort").Exit);
        Assert.Equal((head, ""), (Git("rev-parse", "HEAD"), Git("status", "--porcelain")));

        _repo.Git("checkout", "-qb", "topic");
        _repo.Commit("t.txt", "t\n", "topic t");
        _repo.Git("checkout", "-q", "main");
        _repo.Git("merge", "-q", "--no-ff", "topic", "-m", "merge topic");
        // A merge cannot be reverted without --mainline (exit 2); with parent 1, the topic side is
        // undone and t.txt is removed.
        Assert.Equal(2, Graft.In(_repo, "revert", "HEAD").Exit);
        Assert.Equal(0, Graft.In(_repo, "revert", "HEAD", "--mainline", "1").Exit);
        Assert.False(File.Exists(Path.Combine(_repo.WorkTree, "t.txt")));
    }

    [Fact]
    public void UndoPlansWithoutYesAndMovesBackWithIt()
    {
        _repo.Commit("b.txt", "b\n", "add b");
        // Without --yes, undo only reports a plan: exit 2, applied false, history unchanged.
        var plan = Graft.In(_repo, "undo", "--json");
        Assert.Equal((2, false), (plan.Exit, plan.Json.GetProperty("applied").GetBoolean()));
        Assert.Equal("add b,first", Subjects());

        // Mixed mode moves main back one commit and leaves b.txt in the work tree but not in the
        // index, so it shows as untracked.
        Assert.Equal(0, Graft.In(_repo, "undo", "--mode", "mixed", "--yes").Exit);
        Assert.Equal(("first", "?? b.txt"), (Subjects(), Git("status", "--porcelain")));
    }

    [Fact]
    public void RebaseEditedPlanRewordsDropsReordersAndSquashes()
    {
        foreach (var n in new[] { "c1", "c2", "c3", "c4" })
        {
            // Each commit adds its own file, with the name as both content and subject.
            _repo.Commit(n + ".txt", n, n);
        }

        var planFile = Path.Combine(_repo.Root, "plan.json");
        // The plan is saved pretty-printed and edited as JSON; its entries run oldest first, so
        // entries[0] is c1.
        File.WriteAllText(planFile, Graft.In(_repo, "rebase", "plan", "HEAD~4", "--json", "--pretty").Out);
        var plan = JsonNode.Parse(File.ReadAllText(planFile))!;
        var entries = plan["entries"]!.AsArray();
        entries[0]!["action"] = "reword";
        entries[0]!["message"] = "c1 reworded";
        entries[1]!["action"] = "drop";
        // c3 is moved after c4 and marked squash so it folds into c4, while c2 is dropped; the
        // result reads c4, c1 reworded, first.
        var c3 = entries[2]!.DeepClone();
        entries.RemoveAt(2);
        c3["action"] = "squash";
        entries.Add(c3);
        File.WriteAllText(planFile, plan.ToJsonString());

        Assert.Equal(0, Graft.In(_repo, "rebase", "start", "--plan", planFile).Exit);
        Assert.Equal("c4,c1 reworded,first", Subjects());
        // The squashed HEAD holds both c3.txt and c4.txt.
        Assert.Equal("c3.txt\nc4.txt", Git("show", "--name-only", "--format=", "HEAD"));
    }

    [Fact]
    public void RebaseStopsOnConflictsThenAbortsContinuesAndSkips()
    {
        // b and c both edit a.txt, so replaying them in a new order conflicts.
        _repo.Commit("a.txt", "b\n", "b");
        _repo.Commit("a.txt", "c\n", "c");
        _repo.Commit("d.txt", "d\n", "d");
        var planFile = Path.Combine(_repo.Root, "plan.json");
        // Entries run b, c, d; moving b after c gives the order c, b, d.
        var plan = JsonNode.Parse(Graft.In(_repo, "rebase", "plan", "HEAD~3", "--json").Out)!;
        var entries = plan["entries"]!.AsArray();
        var b = entries[0]!.DeepClone();
        entries.RemoveAt(0);
        entries.Insert(1, b);
        File.WriteAllText(planFile, plan.ToJsonString());
        // A dirty d.txt makes rebase start refuse with exit 3 unless --autostash is given.
        _repo.Write("d.txt", "dirty\n");

        Assert.Equal(3, Graft.In(_repo, "rebase", "start", "--plan", planFile).Exit);
        // With --autostash, the rebase stops on c's conflict, exit 1; abort restores the old
        // history and the stashed d.txt edit.
        Assert.Equal(1, Graft.In(_repo, "rebase", "start", "--plan", planFile, "--autostash").Exit);
        Assert.Equal(0, Graft.In(_repo, "rebase", "abort").Exit);
        Assert.Equal(("d,c,b,first", "M d.txt"), (Subjects(), Git("status", "--porcelain")));

        // Restarting stops on c again; writing c's content and continuing moves on to b, which
        // also conflicts, reported as stopReason conflict.
        Assert.Equal(1, Graft.In(_repo, "rebase", "start", "--plan", planFile, "--autostash").Exit);
        _repo.Write("a.txt", "c\n");
        _repo.Git("add", "a.txt");
        var next = Graft.In(_repo, "rebase", "continue", "--json");
        Assert.Equal((1, "conflict"), (next.Exit, next.Json.GetProperty("state").GetProperty("stopReason").GetString()));
        // skip drops b, leaving c then d, and the autostashed edit comes back.
        Assert.Equal(0, Graft.In(_repo, "rebase", "skip").Exit);
        Assert.Equal(("d,c,first", "M d.txt"), (Subjects(), Git("status", "--porcelain")));
    }

    [Fact]
    public void BisectFindsTheFirstBadCommit()
    {
        // a.txt holds 1 to 6 in turn; the first value of 4 or more is in commits[3], the first bad
        // commit.
        var commits = Enumerable.Range(1, 6).Select(i => _repo.Commit("a.txt", $"{i}\n", $"c{i}")).ToList();
        // HEAD is given as bad and HEAD~6, the initial commit, as good.
        Assert.Equal(0, Graft.In(_repo, "bisect", "start", "HEAD", "HEAD~6").Exit);
        // Marks a revision by its a.txt value (4 or more is bad, otherwise good) and returns
        // firstBad, which stays null until bisect has narrowed to one commit.
        string? Mark(string revision)
        {
            var mark = Graft.In(_repo, "bisect", int.Parse(Git("show", revision + ":a.txt")) >= 4 ? "bad" : "good", revision, "--json");
            Assert.Equal(0, mark.Exit);
            return mark.Json.GetProperty("state").GetProperty("firstBad").GetString();
        }

        // Skipping must check out another commit; the skipped one is then still marked by its
        // content.
        var skipped = Git("rev-parse", "HEAD");
        Assert.Equal(0, Graft.In(_repo, "bisect", "skip").Exit);
        Assert.NotEqual(skipped, Git("rev-parse", "HEAD"));
        var firstBad = Mark(skipped);
        // At most six more marks, so a bisect that never settles ends the loop and fails the
        // assertion.
        for (var step = 0; step < 6 && firstBad is null; step++)
        {
            firstBad = Mark("HEAD");
        }

        Assert.Equal(commits[3], firstBad);
        Assert.Equal(0, Graft.In(_repo, "bisect", "reset").Exit);
        // reset returns to main at the last commit.
        Assert.Equal(("main", commits[5]), (Git("branch", "--show-current"), Git("rev-parse", "HEAD")));
    }

    [Fact]
    public void SubmoduleUpdateAndSync()
    {
        using var sub = new TempRepo();
        sub.Commit("s.txt", "s\n", "s");
        // protocol.file.allow=always lets git clone a local path as a submodule, which it refuses
        // by default.
        _repo.Git("-c", "protocol.file.allow=always", "submodule", "add", "-q", sub.WorkTree, "lib");
        _repo.Git("commit", "-qm", "add lib");
        using var clone = new TempRepo(init: false);
        clone.Git("clone", "-q", _repo.WorkTree, ".");
        // The same setting is passed through GIT_CONFIG_COUNT, KEY and VALUE, so git processes
        // started by the CLI inherit it.
        var environment = new Dictionary<string, string>(clone.Environment)
        {
            ["GIT_CONFIG_COUNT"] = "1",
            ["GIT_CONFIG_KEY_0"] = "protocol.file.allow",
            ["GIT_CONFIG_VALUE_0"] = "always",
        };

        Assert.Equal(0, Graft.At(clone.WorkTree, environment, null, "submodule", "update", "--init", "--recursive").Exit);
        Assert.True(File.Exists(Path.Combine(clone.WorkTree, "lib", "s.txt")));

        // Changing the URL only in .gitmodules leaves the repository config stale; sync copies it
        // there, as the next check reads.
        clone.Git("config", "-f", ".gitmodules", "submodule.lib.url", "/elsewhere/lib");
        Assert.Equal(0, Graft.At(clone.WorkTree, environment, null, "submodule", "sync", "--json").Exit);
        Assert.Equal("/elsewhere/lib", clone.Git("config", "submodule.lib.url").Trim());
    }
}
