using Microsoft.Extensions.Logging;

namespace Graft.Core.Git;

/// <summary>Reads the per-line blame of a tracked file.</summary>
public sealed partial class GitBlameReader
{
    /// <summary>Output larger than this stops a read.</summary>
    public const int MaxOutputBytes = 16 * 1024 * 1024;

    private readonly GitProcessRunner _runner;
    private readonly ILogger<GitBlameReader> _logger;

    public GitBlameReader(GitProcessRunner runner, ILogger<GitBlameReader> logger)
    {
        ArgumentNullException.ThrowIfNull(runner);
        ArgumentNullException.ThrowIfNull(logger);
        _runner = runner;
        _logger = logger;
    }

    /// <summary>Reads the blame of <paramref name="relativePath"/>, at <paramref name="revision"/>
    /// when one is given.</summary>
    public async Task<GitBlameResult> ReadAsync(string repositoryPath, string relativePath,
        string? revision, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);

        if (!GitRepositoryProbe.IsPlainPath(relativePath))
        {
            throw new ArgumentException("The path must not start with '-' or contain line breaks.",
                nameof(relativePath));
        }
        // git pathspecs use '/' throughout, on every platform.
        string path = relativePath.Replace('\\', '/');

        // A given revision is resolved to a commit hash first, so a missing revision is reported
        // as NotFound before blame runs.
        string? hash = null;
        if (revision is not null)
        {
            hash = await GitRepositoryProbe.ResolveCommitAsync(_runner, repositoryPath, revision,
                cancellationToken).ConfigureAwait(false);
            if (hash is null)
            {
                return Done(path, new GitBlameResult(GitOperationStatus.NotFound, Array.Empty<GitBlameLine>(), false));
            }
        }

        List<string> arguments = ["blame", "--porcelain", "--encoding=UTF-8"];
        if (hash is not null)
        {
            arguments.Add(hash);
        }
        // The "--" separates the revision from the path, so a path that looks like a revision is
        // still read as a path.
        arguments.AddRange(["--", path]);

        using MemoryStream buffer = new();
        bool truncated = false;
        GitResult result = await _runner.RunAsync(
            new GitCommand { Arguments = arguments, WorkingDirectory = repositoryPath, IsBackgroundRead = true },
            async (output, ct) =>
            {
                // The copy loop, not ReadToEndAsync: an unbounded read is the thing MaxOutputBytes
                // exists to refuse.
                byte[] chunk = new byte[64 * 1024];
                for (int read; (read = await output.ReadAsync(chunk, ct).ConfigureAwait(false)) > 0;)
                {
                    // The chunk that would pass the cap is discarded whole, so the buffer never
                    // holds more than MaxOutputBytes and may end mid-line; the parser then drops
                    // that partial line.
                    if (buffer.Length + read > MaxOutputBytes)
                    {
                        truncated = true;
                        // Returning stops reading; what the runner then does with the unread
                        // output is its own concern.
                        return;
                    }
                    buffer.Write(chunk, 0, read);
                }
            },
            cancellationToken).ConfigureAwait(false);

        // A truncated read is treated as success regardless of the exit status, since stopping
        // early may itself make git report a failure.
        if (!truncated && !result.Succeeded)
        {
            // Whether the file exists at that revision tells a missing file from a git failure.
            bool exists = await GitRepositoryProbe.ExistsAsync(_runner, repositoryPath,
                (hash ?? "HEAD") + ":" + path, cancellationToken).ConfigureAwait(false);
            return Done(path, new GitBlameResult(exists ? GitOperationStatus.Failed : GitOperationStatus.NotFound,
                Array.Empty<GitBlameLine>(), false));
        }

        // What was read is parsed even when cut off: a long file's first lines are there.
        List<GitBlameLine> lines = GitBlameParser.Parse(buffer.GetBuffer().AsSpan(0, (int)buffer.Length));
        return Done(path, new GitBlameResult(GitOperationStatus.Succeeded, lines, truncated));
    }

    private GitBlameResult Done(string path, GitBlameResult result)
    {
        LogBlame(path, result.Status, result.Lines.Count);
        return result;
    }

    [LoggerMessage(EventId = 1941, EventName = "Git.Blame", Level = LogLevel.Debug,
        Message = "Blame of {Path}: {Status}, {Lines} lines")]
    private partial void LogBlame(string path, GitOperationStatus status, int lines);
}
