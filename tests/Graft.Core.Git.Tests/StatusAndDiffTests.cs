/*
 * Tests GitStatusReader, GitDiffReader, GitDiffParser and GitPartialStager against temporary
 * repositories or raw patch bytes. Status tests build each kind of change and a merge conflict.
 * Diff tests check hunk ranges, line numbers, carriage-return and missing-newline flags, untracked
 * files and the size limit. The staging test checks that one chosen line reaches the index while
 * the work tree keeps all of its edits.
 */
using Graft.Core.Git.Staging;
using Graft.Core.Git.Status;
using Microsoft.Extensions.Logging.Abstractions;

namespace Graft.Core.Git.Tests;

public sealed class StatusAndDiffTests
{
    [Fact]
    public async Task Status_reports_each_kind_of_change()
    {
        using var repo = new TempRepo();
        repo.Write("modified.txt", "a\n");
        repo.Write("deleted.txt", "b\n");
        // Three lines of content keep the renamed file similar enough for git to report a rename.
        repo.Write("old-name.txt", "rename me\nwith enough lines\nto be similar\n");
        repo.Git("add", ".");
        repo.Git("commit", "-q", "-m", "base");
        repo.Write("modified.txt", "a changed\n");
        File.Delete(Path.Combine(repo.WorkTree, "deleted.txt"));
        // git mv stages the rename; added.txt is staged and untracked.txt is not, so each kind
        // appears once.
        repo.Git("mv", "old-name.txt", "new-name.txt");
        repo.Write("added.txt", "new\n");
        repo.Git("add", "added.txt");
        repo.Write("untracked.txt", "?\n");

        var status = await new GitStatusReader(repo.Runner, NullLogger<GitStatusReader>.Instance)
            .ReadAsync(repo.WorkTree, CancellationToken.None);

        var byPath = status.Entries.ToDictionary(e => e.Path);
        Assert.Equal("main", status.Branch);
        // modified.txt is unchanged in the index and modified only in the work tree.
        Assert.Equal((StatusEntryKind.Ordinary, StatusChange.Unmodified, StatusChange.Modified),
            (byPath["modified.txt"].Kind, byPath["modified.txt"].Index, byPath["modified.txt"].Worktree));
        Assert.Equal(StatusChange.Deleted, byPath["deleted.txt"].Worktree);
        Assert.Equal(StatusChange.Added, byPath["added.txt"].Index);
        Assert.Equal((StatusEntryKind.Renamed, "old-name.txt"), (byPath["new-name.txt"].Kind, byPath["new-name.txt"].OriginalPath));
        Assert.Equal(StatusEntryKind.Untracked, byPath["untracked.txt"].Kind);
        Assert.False(status.HasConflicts);
    }

    [Fact]
    public async Task Status_reports_a_merge_conflict_as_unmerged()
    {
        using var repo = new TempRepo();
        repo.Commit("file.txt", "base\n", "base");
        repo.Git("checkout", "-q", "-b", "other");
        repo.Commit("file.txt", "theirs\n", "theirs");
        repo.Git("checkout", "-q", "main");
        repo.Commit("file.txt", "ours\n", "ours");
        // Both branches changed file.txt, so the merge fails, which is allowed here, and leaves
        // the file unmerged with code UU.
        repo.GitAllowingFailure("merge", "other");

        var status = await new GitStatusReader(repo.Runner, NullLogger<GitStatusReader>.Instance)
            .ReadAsync(repo.WorkTree, CancellationToken.None);

        var entry = Assert.Single(status.Entries);
        Assert.Equal((StatusEntryKind.Unmerged, "UU"), (entry.Kind, entry.Code));
        Assert.True(status.HasConflicts);
    }

    [Fact]
    public async Task Diff_has_one_hunk_per_change_with_line_numbers()
    {
        using var repo = new TempRepo();
        var lines = Enumerable.Range(1, 20).Select(i => "line " + i).ToList();
        repo.Commit("file.txt", string.Join('\n', lines) + "\n", "base");
        lines[1] = "line 2 changed";
        lines.Insert(15, "inserted");
        repo.Write("file.txt", string.Join('\n', lines) + "\n");

        var diff = await new GitDiffReader(repo.Runner, NullLogger<GitDiffReader>.Instance)
            .ReadAsync(repo.WorkTree, "file.txt", CancellationToken.None);

        Assert.Equal(GitFileDiffKind.Text, diff.Kind);
        Assert.Equal(2, diff.Hunks.Count);
        var first = diff.Hunks[0];
        Assert.Equal((1, 5, 1, 5), (first.OldStart, first.OldCount, first.NewStart, first.NewCount));
        var removed = first.Lines.Single(l => l.Kind == GitDiffLineKind.Removed);
        var added = first.Lines.Single(l => l.Kind == GitDiffLineKind.Added);
        Assert.Equal(("line 2", 2, (int?)null), (removed.Text, removed.OldLineNumber, removed.NewLineNumber));
        Assert.Equal(("line 2 changed", (int?)null, 2), (added.Text, added.OldLineNumber, added.NewLineNumber));
        var inserted = diff.Hunks[1].Lines.Single(l => l.Kind == GitDiffLineKind.Added);
        Assert.Equal(("inserted", 16), (inserted.Text, inserted.NewLineNumber));
        // After the insertion, new line numbers run one ahead of old ones, so the last context
        // line has new = old + 1.
        Assert.Equal(diff.Hunks[1].Lines[^1].OldLineNumber + 1, diff.Hunks[1].Lines[^1].NewLineNumber);
    }

    [Fact]
    public void Parser_keeps_carriage_returns_and_the_missing_final_newline_as_flags()
    {
        // The context line ends in CR LF, and the removed and added lines each carry a no-newline
        // marker.
        var patch = "diff --git a/f b/f\n--- a/f\n+++ b/f\n@@ -1,2 +1,2 @@ section\n a\r\n-b\n\\ No newline at end of file\n+c\n\\ No newline at end of file\n"u8;

        var diff = GitDiffParser.Parse(patch);

        var hunk = Assert.Single(diff.Hunks);
        Assert.Equal("section", hunk.Section);
        Assert.Equal(("a", true), (hunk.Lines[0].Text, hunk.Lines[0].HasCarriageReturn));
        Assert.All(hunk.Lines.Skip(1), l => Assert.True(l.NoNewlineAtEndOfFile));
        Assert.False(hunk.Lines[0].NoNewlineAtEndOfFile);
        // A hunk without a diff --git header is rejected as invalid data.
        Assert.Throws<InvalidDataException>(() => GitDiffParser.Parse("@@ -1,2 +1,2 @@\n a\n"u8));
    }

    [Fact]
    public async Task Untracked_file_diff_is_read_from_disk_as_all_added()
    {
        using var repo = new TempRepo();
        repo.Commit("base.txt", "x\n", "base");
        repo.Write("new.txt", "one\ntwo");

        var diff = await new GitDiffReader(repo.Runner, NullLogger<GitDiffReader>.Instance)
            .ReadAsync(repo.WorkTree, "new.txt", CancellationToken.None);

        var hunk = Assert.Single(diff.Hunks);
        // The file has no trailing newline: old range 0,0, two added lines, and the last one
        // flagged.
        Assert.Equal((0, 0, 1, 2), (hunk.OldStart, hunk.OldCount, hunk.NewStart, hunk.NewCount));
        Assert.True(hunk.Lines[^1].NoNewlineAtEndOfFile);
    }

    [Fact]
    public async Task Diff_output_over_the_limit_stops_git_and_reports_too_large()
    {
        using var repo = new TempRepo();
        // 2000 lines of 11 bytes is 22000 bytes, so the deletion diff is far over the 1024-byte
        // limit.
        repo.Commit("big.txt", string.Concat(Enumerable.Repeat("0123456789\n", 2000)), "base");
        File.Delete(Path.Combine(repo.WorkTree, "big.txt"));

        var diff = await new GitDiffReader(repo.Runner, NullLogger<GitDiffReader>.Instance, maxBytes: 1024)
            .ReadAsync(repo.WorkTree, "big.txt", CancellationToken.None);

        // Over the limit, the reader returns the shared TooLarge value.
        Assert.Same(GitFileDiff.TooLarge, diff);
    }

    [Fact]
    public async Task Staging_chosen_lines_puts_only_those_into_the_index()
    {
        using var repo = new TempRepo();
        repo.Commit("file.txt", "a\nb\nc\n", "base");
        // Both insertions fall in one hunk, so the selection names hunk 0 and the index of the
        // second line within it.
        repo.Write("file.txt", "a\nfirst\nb\nsecond\nc\n");
        var stager = new GitPartialStager(repo.Runner, NullLogger<GitPartialStager>.Instance);

        var source = await stager.ReadSourceAsync(repo.WorkTree, "file.txt", staged: false, CancellationToken.None);
        Assert.True(source.Succeeded);
        var hunk = Assert.Single(source.Source.Hunks);
        var second = hunk.Lines.ToList().FindIndex(l => l.Text == "second");
        var staged = await stager.StageAsync(repo.WorkTree, source.Source, [new GitPatchSelection(0, [second])], CancellationToken.None);

        Assert.True(staged.Succeeded, staged.Details);
        // The index gets only second, while the work tree keeps both inserted lines.
        Assert.Equal("a\nb\nsecond\nc\n", repo.Git("show", ":file.txt"));
        Assert.Equal("a\nfirst\nb\nsecond\nc\n", File.ReadAllText(Path.Combine(repo.WorkTree, "file.txt")));
    }
}
