/*
 * Gives tests a throwaway git repository in the temp folder and runs the real git against it. The
 * constructor makes a unique root with a repo subfolder and an empty config file, then puts
 * GIT_CONFIG_GLOBAL and GIT_CONFIG_NOSYSTEM into Environment. Run and the GitProcessRunner both
 * get that map, so the helper's git calls and the code under test see the same repository-only
 * config. With init, the repository gets a main branch, a local identity and signing turned off,
 * so Commit works on any machine. Dispose removes the whole root.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging.Abstractions;

namespace Graft.Core.Git.Tests;

/// <summary>
/// A repository made with the real git in a temporary folder. Every git run, the helper's and the
/// runner's alike, reads no global or system config: the identity is the repository's own.
/// </summary>
internal sealed class TempRepo : IDisposable
{
    public TempRepo(bool init = true)
    {
        // The N format gives 32 hex digits with no dashes, so no two repositories share a folder.
        // The work tree sits one level down so Root can also hold siblings such as the config
        // file, a bare remote, a clone or extra worktrees.
        Root = Path.Combine(Path.GetTempPath(), "graft-git-" + Guid.NewGuid().ToString("N"));
        WorkTree = Path.Combine(Root, "repo");
        Directory.CreateDirectory(WorkTree);
        var emptyConfig = Path.Combine(Root, "empty.gitconfig");
        File.WriteAllText(emptyConfig, string.Empty);
        Environment = new Dictionary<string, string>
        {
            ["GIT_CONFIG_GLOBAL"] = emptyConfig,
            ["GIT_CONFIG_NOSYSTEM"] = "1",
        };
        Runner = new GitProcessRunner("git", NullLogger<GitProcessRunner>.Instance, Environment);
        // With init false the folder stays empty, and Git then runs in a folder that is not yet a
        // repository.
        if (init)
        {
            Git("init", "-q", "-b", "main");
            Git("config", "user.name", "Test One");
            Git("config", "user.email", "one@example.invalid");
            Git("config", "commit.gpgsign", "false");
        }
    }

    public string Root { get; }

    /// <summary>The repository's work tree.</summary>
    public string WorkTree { get; }

    public Dictionary<string, string> Environment { get; }

    public GitProcessRunner Runner { get; }

    public void Write(string relativePath, string text)
    {
        var full = Path.Combine(WorkTree, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, text);
    }

    public string Commit(string relativePath, string text, string message)
    {
        Write(relativePath, text);
        Git("add", "--", relativePath);
        Git("commit", "-q", "-m", message);
        // Returns the full hash of the new HEAD; Trim drops git's trailing newline.
        return Git("rev-parse", "HEAD").Trim();
    }

    /// <summary>Runs git in the work tree and returns its output; a non-zero exit throws.</summary>
    public string Git(params string[] arguments) => Run(WorkTree, false, arguments);

    /// <summary>
    /// Output is returned even on a non-zero exit, so a command that prints nothing on failure
    /// reads as an empty string, as symbolic-ref does on a detached HEAD.
    /// </summary>
    public string GitAllowingFailure(params string[] arguments) => Run(WorkTree, true, arguments);

    private string Run(string directory, bool allowFailure, params string[] arguments)
    {
        var start = new ProcessStartInfo("git")
        {
            WorkingDirectory = directory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var argument in arguments)
        {
            start.ArgumentList.Add(argument);
        }

        foreach (var (key, value) in Environment)
        {
            start.Environment[key] = value;
        }

        using var process = Process.Start(start)!;
        // stderr is drained on a task while stdout is read here, so git cannot stall on a full
        // stderr pipe while this thread waits on stdout.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0 && !allowFailure)
        {
            throw new InvalidOperationException($"git {string.Join(' ', arguments)} failed: {error.Result}");
        }

        return output;
    }

    public void Dispose()
    {
        try
        {
            // Git writes object files read-only; clearing attributes lets the recursive delete
            // remove them. An IOException such as a still-open file is swallowed so Dispose does
            // not fail the test.
            foreach (var file in Directory.EnumerateFiles(Root, "*", SearchOption.AllDirectories))
            {
                File.SetAttributes(file, FileAttributes.Normal);
            }

            Directory.Delete(Root, recursive: true);
        }
        catch (IOException)
        {
        }
    }
}
