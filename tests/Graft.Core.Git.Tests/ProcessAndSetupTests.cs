/*
 * Tests core git setup and process handling directly: cloning with GitCloner, discovering and
 * validating git installations, the installation check, killing a command past its timeout, and
 * resolving linked folders with CanonicalPath. Each test uses its own temporary repository and
 * null loggers, so only returned results and the file system are checked.
 */
using Microsoft.Extensions.Logging.Abstractions;

namespace Graft.Core.Git.Tests;

public sealed class ProcessAndSetupTests
{
    [Fact]
    public async Task Clone_fills_an_empty_folder_and_refuses_a_non_empty_one()
    {
        using var source = new TempRepo();
        source.Commit("f.txt", "content\n", "base");
        var cloner = new GitCloner(source.Runner, NullLogger<GitCloner>.Instance);
        var empty = Directory.CreateDirectory(Path.Combine(source.Root, "empty")).FullName;
        var full = Directory.CreateDirectory(Path.Combine(source.Root, "full")).FullName;
        // One file makes full non-empty, so the second clone must refuse it and leave keep.txt as
        // its only entry.
        File.WriteAllText(Path.Combine(full, "keep.txt"), "mine");

        var cloned = await cloner.CloneAsync(source.WorkTree, empty, null, CancellationToken.None);
        var refused = await cloner.CloneAsync(source.WorkTree, full, null, CancellationToken.None);

        Assert.Equal(CloneStatus.Cloned, cloned.Status);
        Assert.Equal("content\n", File.ReadAllText(Path.Combine(empty, "f.txt")));
        Assert.Equal(CloneStatus.DestinationNotEmpty, refused.Status);
        Assert.Equal(["keep.txt"], Directory.EnumerateFileSystemEntries(full).Select(Path.GetFileName));
    }

    [Fact]
    public async Task Failed_clone_leaves_no_folder_behind()
    {
        // Uninitialised, so no-such-repo does not exist, the clone fails, and the target folder
        // must not be created.
        using var source = new TempRepo(init: false);
        var target = Path.Combine(source.Root, "target");

        var result = await new GitCloner(source.Runner, NullLogger<GitCloner>.Instance)
            .CloneAsync(Path.Combine(source.Root, "no-such-repo"), target, null, CancellationToken.None);

        Assert.Equal(CloneStatus.Failed, result.Status);
        Assert.False(Directory.Exists(target));
    }

    [Fact]
    public async Task Discovery_finds_the_git_on_path_and_rejects_a_missing_file()
    {
        var discovery = new GitInstanceDiscovery(NullLoggerFactory.Instance);
        using var repo = new TempRepo(init: false);

        var found = await discovery.DiscoverAsync();
        var missing = await discovery.ValidateAsync(Path.Combine(repo.Root, "no-git-here"));

        // At least one instance must come from PATH, have a version and meet the minimum, so the
        // test needs git installed.
        Assert.Contains(found, i => i.Origin == GitInstanceOrigin.Path && i.MeetsMinimum && i.Version is not null);
        Assert.Null(missing.Path);
        Assert.Equal(GitInstallationStatus.NotFound, missing.Installation.Status);
    }

    [Fact]
    public async Task Installation_check_reports_a_missing_executable_as_not_found()
    {
        // No executable exists at this path, so git cannot be started.
        var runner = new GitProcessRunner("/nonexistent/git", NullLogger<GitProcessRunner>.Instance);

        var installation = await new GitInstallationChecker(runner, NullLogger<GitInstallationChecker>.Instance).CheckAsync();

        Assert.Equal(GitInstallationStatus.NotFound, installation.Status);
    }

    [Fact]
    public async Task A_command_past_its_timeout_is_killed_and_reported_timed_out()
    {
        using var repo = new TempRepo();

        // hash-object waits on standard input that is never closed.
        var result = await repo.Runner.RunAsync(
            new GitCommand
            {
                Arguments = ["hash-object", "--stdin"],
                WorkingDirectory = repo.WorkTree,
                UsesStandardInput = true,
                Timeout = TimeSpan.FromMilliseconds(300),
            },
            CancellationToken.None);

        // After 300 ms the command is stopped, and the result counts as timed out and not
        // successful.
        Assert.True(result.TimedOut);
        Assert.False(result.Succeeded);
    }

    [Fact]
    public void Canonical_path_resolves_a_linked_folder_to_its_target()
    {
        using var repo = new TempRepo(init: false);
        var link = Path.Combine(repo.Root, "link");
        Directory.CreateSymbolicLink(link, repo.WorkTree);

        // Same compares resolved paths, so a path through the link matches the direct one;
        // ResolveDirectoryOf resolves only the folder and keeps the last name x, which does not
        // exist.
        Assert.True(CanonicalPath.Same(Path.Combine(link, "x.txt"), Path.Combine(repo.WorkTree, "x.txt")));
        Assert.Equal(Path.Combine(CanonicalPath.Resolve(repo.WorkTree), "x"), CanonicalPath.ResolveDirectoryOf(Path.Combine(link, "x")));
    }
}
