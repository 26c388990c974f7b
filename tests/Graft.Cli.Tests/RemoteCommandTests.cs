/*
 * Runs the CLI's remote commands end to end against a local bare repository used as origin. Each
 * test starts from a working repository holding one commit, a bare repository on branch main, and
 * a third folder left empty as a clone target. Remotes and setup commits are made with plain git,
 * commands run through Graft.In or Graft.At, and each result is checked by exit code, JSON fields
 * and the refs git reports. The locks tests point lfs.url at an HTTP server started in-process on
 * a loopback port, so git lfs and the CLI read the same locks.
 */
using System.Text.Json;
using Graft.Core.Git.Tests;
using Graft.Stubs.Hosting;

namespace Graft.Cli.Tests;

/// <summary>
/// fetch, pull, push, tag push and clone against a bare repository on this machine as origin;
/// locks from the stand-in LFS server (stubs/HostingServer) started in-process by the test.
/// </summary>
public sealed class RemoteCommandTests : IDisposable
{
    private readonly TempRepo _repo = new();
    /// <summary>
    /// Created uninitialised; the constructor turns it into a bare repository, and its WorkTree
    /// path serves as the origin URL.
    /// </summary>
    private readonly TempRepo _remote = new(init: false);
    /// <summary>
    /// Left uninitialised so the folder is empty when CloneOther clones into it.
    /// </summary>
    private readonly TempRepo _other = new(init: false);

    public RemoteCommandTests()
    {
        // Stops git from prompting for credentials, so a remote that asks for them fails instead
        // of waiting on a terminal.
        _repo.Environment["GIT_TERMINAL_PROMPT"] = "0";
        // Setting -b main keeps the bare repository's branch in line with the local main and the
        // expected origin/main upstream.
        _remote.Git("init", "-q", "--bare", "-b", "main");
        _repo.Commit("a.txt", "one\n", "first");
    }

    public void Dispose()
    {
        _repo.Dispose();
        _remote.Dispose();
        _other.Dispose();
    }

    /// <summary>
    /// Splits on single spaces, so args cannot carry values that contain spaces.
    /// </summary>
    private string Remote(string args) => _repo.Git(["ls-remote", .. args.Split(' ')]);

    /// <summary>Clones the remote with graft into the other repository's (empty) folder and commits there.</summary>
    private Graft.Run CloneOther()
    {
        // Runs from the other repository's Root, not its WorkTree, because the WorkTree is the
        // clone target passed as an argument.
        var clone = Graft.At(_other.Root, _other.Environment, null, "clone", _remote.WorkTree, _other.WorkTree, "--json");
        // Identity is set only after cloning, because the folder holds no repository before that;
        // later commits in _other need it.
        _other.Git("config", "user.name", "Test Two");
        _other.Git("config", "user.email", "two@example.invalid");
        return clone;
    }

    [Fact]
    public void PushPublishesThenCloneFetchPullAndTagPush()
    {
        _repo.Git("remote", "add", "origin", _remote.WorkTree);
        // No upstream was set beforehand, so the upstream field shows that push itself set main to
        // track origin/main, which git confirms on the next line.
        var push = Graft.In(_repo, "push", "--json");
        Assert.Equal((0, "done", "origin/main"), (push.Exit, push.Json.GetProperty("status").GetString(), push.Json.GetProperty("upstream").GetString()));
        Assert.Equal("origin/main", _repo.Git("rev-parse", "--abbrev-ref", "main@{upstream}").Trim());

        var clone = CloneOther();
        Assert.Equal((0, "clone"), (clone.Exit, clone.Json.GetProperty("command").GetString()));
        var theirs = _other.Commit("b.txt", "b\n", "second");
        // Pushed with plain git so that origin is exactly one commit ahead of the working
        // repository.
        _other.Git("push", "-q", "origin", "main");

        var fetch = Graft.In(_repo, "fetch", "--json");
        // behind is 1: origin has only the one commit made in _other.
        Assert.Equal((0, 1), (fetch.Exit, fetch.Json.GetProperty("behind").GetInt32()));
        var pull = Graft.In(_repo, "pull");
        Assert.Equal(0, pull.Exit);
        Assert.NotEmpty(pull.Out);
        // The pull fast-forwards, so HEAD becomes the other clone's commit.
        Assert.Equal(theirs, _repo.Git("rev-parse", "HEAD").Trim());

        _repo.Git("tag", "v1");
        // v1 is lightweight and v2 annotated; pushing v1 by name must not carry v2 along, and
        // --all then publishes v2 as well.
        _repo.Git("tag", "-a", "v2", "-m", "two");
        Assert.Equal(0, Graft.In(_repo, "tag", "push", "v1", "--json").Exit);
        Assert.Contains("refs/tags/v1", Remote("--tags origin"));
        Assert.DoesNotContain("refs/tags/v2", Remote("--tags origin"));
        var all = Graft.In(_repo, "tag", "push", "--all", "--json");
        Assert.Equal((0, "done"), (all.Exit, all.Json.GetProperty("status").GetString()));
        Assert.Contains("refs/tags/v2", Remote("--tags origin"));
    }

    [Fact]
    public void DivergedPullAndPushAreRefusedAndCloneNeedsAnEmptyFolder()
    {
        _repo.Git("remote", "add", "origin", _remote.WorkTree);
        // Upstream is set with git beforehand; each side then commits on main, so the histories
        // diverge.
        _repo.Git("push", "-q", "-u", "origin", "main");
        Assert.Equal(0, CloneOther().Exit);
        _other.Commit("b.txt", "b\n", "theirs");
        _other.Git("push", "-q", "origin", "main");
        var ours = _repo.Commit("c.txt", "c\n", "ours");

        var pull = Graft.In(_repo, "pull", "--json");
        // Exit 3 with needsMerge: the pull refuses diverged histories and leaves HEAD at the local
        // commit.
        Assert.Equal((3, "needsMerge"), (pull.Exit, pull.Json.GetProperty("status").GetString()));
        Assert.Equal(ours, _repo.Git("rev-parse", "HEAD").Trim());
        var push = Graft.In(_repo, "push", "--json");
        // Push is refused with exit 3 too, because origin holds a commit the local branch lacks.
        Assert.Equal((3, "needsPull"), (push.Exit, push.Json.GetProperty("status").GetString()));

        // _other now holds a clone, so cloning into it again is a usage error with exit 2.
        var again = Graft.At(_other.Root, _other.Environment, null, "clone", _remote.WorkTree, _other.WorkTree, "--json");
        Assert.Equal((2, "usage"), (again.Exit, again.Json.GetProperty("error").GetProperty("code").GetString()));
    }

    [Fact]
    public async Task LocksTakenWithGitLfsAreListedFromTheStandInServer()
    {
        // Port 0 lets the system choose a free loopback port; the address in use is read from Urls
        // after start.
        await using var server = StandInServer.Build(["--urls", "http://127.0.0.1:0"]);
        await server.StartAsync();
        // Credentials are embedded in the URL so git lfs sends a user name, which the server
        // reports back as the lock owner.
        var url = server.Urls.Single().Replace("http://", "http://alice:pw@", StringComparison.Ordinal);
        // The LFS endpoint is configured directly, so this test needs no remote.
        _repo.Git("config", "lfs.url", url + "/team/game.git/info/lfs");
        _repo.Commit("a.bin", "data", "asset");
        _repo.Git("lfs", "lock", "a.bin");
        // The lock id is taken from git lfs's own JSON listing so that the CLI's id can be
        // compared with it.
        var id = JsonDocument.Parse(_repo.Git("lfs", "locks", "--json")).RootElement[0].GetProperty("id").GetString();

        var locks = Graft.In(_repo, "locks", "--json");
        Assert.Equal(0, locks.Exit);
        var held = Assert.Single(locks.Json.GetProperty("locks").EnumerateArray());
        Assert.Equal(("a.bin", "alice", id), (held.GetProperty("path").GetString(), held.GetProperty("owner").GetString(), held.GetProperty("id").GetString()));

        var text = Graft.In(_repo, "locks");
        Assert.Equal(0, text.Exit);
        // Plain output is one tab-separated line per lock: path, owner, id.
        Assert.Contains($"a.bin\talice\t{id}", text.Out);
    }

    [Fact]
    public void LocksWithoutRemoteOrLfsServerGiveCode3()
    {
        var none = Graft.In(_repo, "locks", "--json");
        // With no remote at all, locks exits 3 with status noRemote.
        Assert.Equal((3, "noRemote"), (none.Exit, none.Json.GetProperty("status").GetString()));

        _repo.Git("remote", "add", "origin", _remote.WorkTree);
        var noLfs = Graft.In(_repo, "locks");
        // With a remote but no LFS server configured, exit is still 3 and plain output is empty.
        Assert.Equal((3, ""), (noLfs.Exit, noLfs.Out));
    }
}
