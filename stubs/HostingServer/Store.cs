// Stand-in for the GitHub, GitLab and Git LFS servers: the in-memory state they share.
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace Graft.Stubs.Hosting;

public enum JobState { Running, Success, Failed, Canceled }

public sealed class Store
{
    private long _lastId = 1000;

    /// <summary>Every read and write of the state below holds this lock.</summary>
    public object Gate { get; } = new();

    public Dictionary<string, Repo> Repos { get; } = new(StringComparer.OrdinalIgnoreCase);

    public Dictionary<string, DeviceCode> DeviceCodes { get; } = new(StringComparer.Ordinal);

    public HashSet<string> IssuedTokens { get; } = new(StringComparer.Ordinal);

    /// <summary>The folder of bare repositories (&lt;root&gt;/&lt;owner&gt;/&lt;repo&gt;.git) that give pull requests their real head and files (--git-root); null for none.</summary>
    public string? GitRoot { get; init; }

    public long NextId() => ++_lastId;

    /// <summary>
    /// Any path asked for gets a new, empty repository, where GitHub and GitLab answer 404 for one
    /// that does not exist.
    /// </summary>
    public Repo Repo(string path)
    {
        if (!Repos.TryGetValue(path, out var repo))
        {
            repo = new Repo(NextId(), path);
            Repos[path] = repo;
        }

        return repo;
    }

    /// <summary>The user a token signs in as, or null when the token is refused.</summary>
    public string? UserOfToken(string? token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return null;
        }

        lock (Gate)
        {
            // A token that was never issued is still accepted unless it contains "bad", unlike
            // GitHub and GitLab, which refuse tokens they did not issue.
            if (!IssuedTokens.Contains(token) && token.Contains("bad", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
        }

        var dash = token.IndexOf('-');
        return dash > 0 ? token[..dash] : token;
    }

    /// <summary>A new run on <paramref name="branch"/>: "build" passed, "test" failed.</summary>
    public Run NewRun(Repo repo, string branch, string sha)
    {
        var now = DateTimeOffset.UtcNow;
        var run = new Run(NextId(), branch, sha, now);
        run.Jobs.Add(new Job(NextId(), "build", "build") { State = JobState.Success, Started = now.AddSeconds(-3), Completed = now.AddSeconds(-2) });
        run.Jobs.Add(new Job(NextId(), "test", "test") { State = JobState.Failed, Started = now.AddSeconds(-2), Completed = now });
        repo.Runs.Add(run);
        return run;
    }

    /// <summary>The head commit of <paramref name="head"/> and the files it changes against <paramref name="base"/>, read from the bare repository under <see cref="GitRoot"/>; null when there is no such repository or branch.</summary>
    public (string Sha, List<PullFile> Files)? ReadGit(Repo repo, string head, string @base)
    {
        var folder = GitRoot is null ? null : System.IO.Path.Combine(GitRoot, repo.Path + ".git");
        if (folder is null || !Directory.Exists(folder) || Git(folder, "rev-parse", "--verify", "-q", "refs/heads/" + head) is not { } sha)
        {
            return null;
        }

        var files = new List<PullFile>();
        foreach (var line in (Git(folder, "diff", "--name-status", "--no-renames", @base + "..." + head) ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var path = line[(line.IndexOf('\t') + 1)..];
            var patch = Git(folder, "diff", @base + "..." + head, "--", path) is { } text && text.IndexOf("@@", StringComparison.Ordinal) is >= 0 and var at ? text[at..] : null;
            files.Add(new PullFile(path, line[0] switch { 'A' => "added", 'D' => "removed", _ => "modified" }, patch));
        }

        return (sha.Trim(), files);
    }

    private static string? Git(string folder, params string[] arguments)
    {
        var start = new ProcessStartInfo("git") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in (string[])["-C", folder, .. arguments])
        {
            start.ArgumentList.Add(argument);
        }

        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd();
        process.StandardError.ReadToEnd();
        process.WaitForExit();
        return process.ExitCode == 0 ? output : null;
    }

    public static string FakeSha(string text) =>
        Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(text)));
}

public sealed class Repo(long id, string path)
{
    public long Id { get; } = id;
    public string Path { get; } = path;
    public DateTimeOffset Updated { get; set; } = DateTimeOffset.UtcNow;
    public long LastNumber { get; set; }
    public List<Pull> Pulls { get; } = [];
    public List<Run> Runs { get; } = [];
    public List<LfsLock> Locks { get; } = [];
    public Dictionary<string, byte[]> Objects { get; } = new(StringComparer.Ordinal);

    public Pull? Pull(long number) => Pulls.FirstOrDefault(p => p.Number == number);

    public Run? Run(long id) => Runs.FirstOrDefault(r => r.Id == id);

    public Job? Job(long id) => Runs.SelectMany(r => r.Jobs).FirstOrDefault(j => j.Id == id);
}

public sealed class Pull
{
    public required long Id { get; init; }
    public required long Number { get; init; }
    public required string Title { get; init; }
    public required string Body { get; init; }
    public required string Head { get; init; }
    public required string Base { get; init; }
    public required bool Draft { get; init; }
    public required string Author { get; init; }
    public required string HeadSha { get; init; }
    public required DateTimeOffset Created { get; init; }
    public DateTimeOffset Updated { get; set; }
    public string State { get; set; } = "open";
    public DateTimeOffset? MergedAt { get; set; }
    public List<Comment> Comments { get; } = [];
    public required IReadOnlyList<PullFile> Files { get; init; }
}

/// <summary>A file a pull request changes; Status is GitHub's word (added, modified, removed).</summary>
public sealed record PullFile(string Path, string Status, string? Patch);

public sealed record Comment(long Id, string Author, string Body, DateTimeOffset Created);

public sealed class Run(long id, string branch, string sha, DateTimeOffset created)
{
    public long Id { get; } = id;
    public string Branch { get; } = branch;
    public string Sha { get; } = sha;
    public DateTimeOffset Created { get; } = created;
    public DateTimeOffset Updated { get; set; } = created;
    public List<Job> Jobs { get; } = [];

    public JobState State =>
        Jobs.Any(j => j.State == JobState.Running) ? JobState.Running
        : Jobs.Any(j => j.State == JobState.Failed) ? JobState.Failed
        : Jobs.Any(j => j.State == JobState.Canceled) ? JobState.Canceled
        : JobState.Success;

    /// <summary>Starts the failed and cancelled jobs again, or every job.</summary>
    public void Rerun(bool failedOnly)
    {
        foreach (var job in Jobs.Where(j => !failedOnly || j.State is JobState.Failed or JobState.Canceled))
        {
            job.State = JobState.Running;
            job.Started = DateTimeOffset.UtcNow;
            job.Completed = null;
        }

        Updated = DateTimeOffset.UtcNow;
    }

    /// <summary>Cancels the running jobs; false when nothing was running.</summary>
    public bool Cancel()
    {
        var running = Jobs.Where(j => j.State == JobState.Running).ToList();
        foreach (var job in running)
        {
            job.State = JobState.Canceled;
            job.Completed = DateTimeOffset.UtcNow;
        }

        Updated = DateTimeOffset.UtcNow;
        return running.Count > 0;
    }
}

public sealed class Job(long id, string name, string stage)
{
    public long Id { get; } = id;
    public string Name { get; } = name;
    public string Stage { get; } = stage;
    public JobState State { get; set; }
    public DateTimeOffset? Started { get; set; }
    public DateTimeOffset? Completed { get; set; }

    /// <summary>
    /// This is a fixed two-line text, where GitHub and GitLab return what the job actually printed.
    /// </summary>
    public string Log => $"stand-in job {Name}\nstate: {State.ToString().ToLowerInvariant()}\n";
}

public sealed class DeviceCode(string code, string userCode)
{
    public string Code { get; } = code;
    public string UserCode { get; } = userCode;
    public int Polls { get; set; }
}

public sealed record LfsLock(string Id, string Path, string Owner, DateTimeOffset LockedAt);
