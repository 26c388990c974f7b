/*
 * Tests the read side of the core git layer against temporary repositories: a long-lived
 * CatFileSession, paged history from GitHistoryReader fed into CommitGraphLayout, blame with an
 * uncommitted line, and stash push with listing and file reading. Hashes are checked against git's
 * own output.
 */
using Graft.Core.Git.Graph;
using Microsoft.Extensions.Logging.Abstractions;

namespace Graft.Core.Git.Tests;

public sealed class RepositoryReadTests
{
    [Fact]
    public async Task Cat_file_session_answers_found_missing_and_too_large_in_step()
    {
        using var repo = new TempRepo();
        repo.Commit("a.txt", "alpha\n", "base");
        repo.Commit("b.txt", "bravo bravo\n", "second");
        // One session serves all four reads in turn; a missing or too-large result must not
        // disturb the next read, as the final read shows.
        await using var session = new CatFileSession(repo.Runner, repo.WorkTree, NullLogger<CatFileSession>.Instance);

        var found = await session.ReadAsync("HEAD:a.txt", CancellationToken.None);
        var missing = await session.ReadAsync("HEAD:nope.txt", CancellationToken.None);
        // b.txt is 12 bytes, "bravo bravo" plus newline, over maxBytes 4, so only the size is
        // reported and the content is empty.
        var tooLarge = await session.ReadAsync("HEAD:b.txt", maxBytes: 4, CancellationToken.None);
        var after = await session.ReadAsync("HEAD:a.txt", CancellationToken.None);

        Assert.True(found.IsFound);
        Assert.Equal(("blob", "alpha\n"), (found.ObjectType, System.Text.Encoding.UTF8.GetString(found.Content.Span)));
        Assert.Equal(repo.Git("rev-parse", "HEAD:a.txt").Trim(), found.ObjectId);
        Assert.Equal(CatFileStatus.Missing, missing.Status);
        Assert.Equal((CatFileStatus.TooLarge, 12L, 0), (tooLarge.Status, tooLarge.Size, tooLarge.Content.Length));
        Assert.Equal(found.Content.ToArray(), after.Content.ToArray());
    }

    [Fact]
    public async Task History_pages_feed_the_graph_layout_with_a_merge()
    {
        using var repo = new TempRepo();
        var root = repo.Commit("f.txt", "0\n", "root");
        repo.Git("checkout", "-q", "-b", "side");
        var side = repo.Commit("side.txt", "s\n", "side");
        repo.Git("checkout", "-q", "main");
        var main = repo.Commit("f.txt", "1\n", "main");
        // Four commits in all: root, side, main and a --no-ff merge of side.
        repo.Git("merge", "-q", "--no-ff", "-m", "merge", "side");
        var merge = repo.Git("rev-parse", "HEAD").Trim();
        var reader = new GitHistoryReader(repo.Runner, NullLogger<GitHistoryReader>.Instance);

        // Page size 3 splits the four commits into 3 and 1, so only the first page has more.
        var first = await reader.ReadPageAsync(repo.WorkTree, null, skip: 0, pageSize: 3, CancellationToken.None);
        var second = await reader.ReadPageAsync(repo.WorkTree, null, skip: 3, pageSize: 3, CancellationToken.None);

        Assert.True(first.HasMore);
        Assert.False(second.HasMore);
        var commits = first.Commits.Concat(second.Commits).ToList();
        Assert.Equal(merge, commits[0].Hash);
        // The merge lists main, its first parent, before side.
        Assert.Equal([main, side], commits[0].Parents);
        Assert.Equal(root, commits[^1].Hash);
        Assert.Equal(4, commits.Select(c => c.Hash).Distinct().Count());

        var layout = new CommitGraphLayout();
        // Rows are added newest first, in the order the pages return them.
        var rows = commits.Select(c => layout.Add(c.Hash, c.Parents)).ToList();
        Assert.True(rows[0].IsMerge);
        Assert.Equal(0, rows.Single(r => r.Hash == main).Lane);
        Assert.NotEqual(0, rows.Single(r => r.Hash == side).Lane);
        // main stays on lane 0, side gets its own lane, and the root row receives an incoming edge
        // from that other lane.
        Assert.Contains(rows[^1].Edges, e => e.Kind == GraphEdgeKind.Incoming && e.FromLane != 0);
    }

    [Fact]
    public async Task History_of_an_empty_repository_is_an_empty_page()
    {
        using var repo = new TempRepo();

        var page = await new GitHistoryReader(repo.Runner, NullLogger<GitHistoryReader>.Instance)
            .ReadPageAsync(repo.WorkTree, null, skip: 0, pageSize: 10, CancellationToken.None);

        // An empty repository returns the shared GitHistoryPage.Empty instance.
        Assert.Same(GitHistoryPage.Empty, page);
    }

    [Fact]
    public async Task Blame_names_the_commit_and_author_of_each_line()
    {
        using var repo = new TempRepo();
        var first = repo.Commit("f.txt", "one\n", "first");
        // Changing the author name between commits gives the first two lines different authors.
        repo.Git("config", "user.name", "Test Two");
        var second = repo.Commit("f.txt", "one\ntwo\n", "second");
        // The third line exists only in the work tree, so blame marks it uncommitted.
        repo.Write("f.txt", "one\ntwo\nthree\n");

        var blame = await new GitBlameReader(repo.Runner, NullLogger<GitBlameReader>.Instance)
            .ReadAsync(repo.WorkTree, "f.txt", null, CancellationToken.None);

        Assert.True(blame.Succeeded);
        Assert.Equal([first, second], blame.Lines.Take(2).Select(l => l.Hash));
        Assert.Equal(["Test One", "Test Two"], blame.Lines.Take(2).Select(l => l.AuthorName));
        Assert.Equal(("three", true), (blame.Lines[2].Content, blame.Lines[2].IsUncommitted));
    }

    [Fact]
    public async Task Stash_push_cleans_the_work_tree_and_lists_the_entry()
    {
        using var repo = new TempRepo();
        repo.Commit("f.txt", "base\n", "base");
        repo.Write("f.txt", "changed\n");
        repo.Write("new.txt", "untracked\n");

        var pushed = await new GitStashOperations(repo.Runner, NullLogger<GitStashOperations>.Instance)
            .PushAsync(repo.WorkTree, "work in progress", CancellationToken.None);
        var reader = new GitStashReader(repo.Runner, NullLogger<GitStashReader>.Instance);
        var entries = await reader.ListAsync(repo.WorkTree, CancellationToken.None);

        Assert.True(pushed.Succeeded, pushed.Details);
        // The push includes untracked new.txt, so status is empty afterwards.
        Assert.Equal(string.Empty, repo.Git("status", "--porcelain"));
        var entry = Assert.Single(entries);
        Assert.Equal((0, "stash@{0}"), (entry.Index, entry.Selector));
        Assert.Contains("work in progress", entry.Message);
        var files = await reader.ReadFilesAsync(repo.WorkTree, entry.Hash, CancellationToken.None);
        // Files are read from the entry's hash; new.txt is flagged untracked and f.txt is not.
        Assert.Equal([("f.txt", false), ("new.txt", true)], files.Select(f => (f.File.Path, f.IsUntracked)).OrderBy(f => f.Path));
    }
}
