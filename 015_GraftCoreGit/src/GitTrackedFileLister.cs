using Microsoft.Extensions.Logging;

namespace Graft.Core.Git;

/// <summary>
/// Lists the files a repository tracks.
/// <para>
/// <c>git ls-files</c> and <c>git ls-tree</c> name only what the repository tracks, in the
/// spelling Git tracks it under.
/// </para>
/// </summary>
public sealed partial class GitTrackedFileLister
{
    private static readonly string[] _arguments = ["ls-files", "-z"];

    private readonly GitProcessRunner _runner;
    private readonly ILogger<GitTrackedFileLister> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="GitTrackedFileLister"/> class.
    /// </summary>
    /// <param name="runner">Runs the child <c>git</c> processes.</param>
    /// <param name="logger">The logger to log through.</param>
    public GitTrackedFileLister(GitProcessRunner runner, ILogger<GitTrackedFileLister> logger)
    {
        ArgumentNullException.ThrowIfNull(runner);
        ArgumentNullException.ThrowIfNull(logger);
        _runner = runner;
        _logger = logger;
    }

    /// <summary>
    /// Lists the tracked files, relative to the working directory, in the
    /// exact spelling Git tracks them under.
    /// </summary>
    public async Task<IReadOnlyList<string>> ListAsync(string workingDirectory, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(workingDirectory);

        // A repository with thousands of files takes a while to list, so the list is
        // read in the background.
        var command = new GitCommand { Arguments = _arguments, WorkingDirectory = workingDirectory, IsBackgroundRead = true };

        GitResult result = await _runner.RunAsync(command, cancellationToken).ConfigureAwait(false);

        if (!result.Succeeded)
        {
            LogFailed(result.ExitCode, result.TimedOut);
            throw new GitCommandFailedException($"git ls-files failed (exit code {result.ExitCode})", result);
        }

        List<string> paths = Parse(result.StandardOutput.Span);
        LogListed(paths.Count);

        return paths;
    }

    /// <summary>
    /// Lists the files a revision tracks, relative to the repository root, in the exact
    /// spelling Git tracks them under.
    /// </summary>
    /// <param name="workingDirectory">The repository's working directory.</param>
    /// <param name="revision">The revision to read, as anything <c>git</c> resolves. Must not start with
    /// <c>-</c>: a revision that looked like an option would be one.</param>
    /// <param name="cancellationToken">Stops the command and reports the cancellation.</param>
    /// <returns>The tracked files, relative to the repository root.</returns>
    public async Task<IReadOnlyList<string>> ListAtAsync(
        string workingDirectory, string revision, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(workingDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(revision);
        // Git would parse a revision starting with '-' as an option, since it comes before the
        // `--`.
        if (revision.StartsWith('-'))
        {
            throw new ArgumentException("Revision must not start with '-'.", nameof(revision));
        }

        // A repository with thousands of files takes a while to list, so the list is
        // read in the background.
        var command = new GitCommand
        {
            // The revision is named before the `--`, so that `git` resolves it as a
            // revision. After the `--`, `git` would treat it as a path.
            Arguments = ["ls-tree", "-r", "-z", "--name-only", revision, "--"],
            WorkingDirectory = workingDirectory,
            IsBackgroundRead = true,
        };

        GitResult result = await _runner.RunAsync(command, cancellationToken).ConfigureAwait(false);

        if (!result.Succeeded)
        {
            LogFailed(result.ExitCode, result.TimedOut);
            throw new GitCommandFailedException($"git ls-tree failed (exit code {result.ExitCode})", result);
        }

        List<string> paths = Parse(result.StandardOutput.Span);
        LogListed(paths.Count);

        return paths;
    }

    /// <summary>
    /// Parses the NUL-separated paths - a path can contain anything but NUL, and the
    /// newline is not an exotic character in a file name.
    /// </summary>
    internal static List<string> Parse(ReadOnlySpan<byte> output)
    {
        var paths = new List<string>();
        // A trailing NUL leaves an empty span, which ends the loop; output without a final NUL
        // still yields its last path.
        while (!output.IsEmpty)
        {
            int nul = output.IndexOf((byte)0);
            // For "a\0b", the first pass takes "a" and the rest is "b"; the second pass finds no
            // NUL and takes all of "b".
            ReadOnlySpan<byte> path = nul < 0 ? output : output[..nul];
            // Empty entries from adjacent NULs are skipped, so they never yield an empty path.
            if (!path.IsEmpty)
            {
                // Git writes the path bytes as stored; reading them as UTF-8 assumes UTF-8 names.
                paths.Add(System.Text.Encoding.UTF8.GetString(path));
            }

            output = nul < 0 ? [] : output[(nul + 1)..];
        }

        return paths;
    }

    [LoggerMessage(EventId = 1970, EventName = "Git.TrackedFilesListed", Level = LogLevel.Debug, Message = "Tracked files listed: {Count}")]
    private partial void LogListed(int count);

    [LoggerMessage(EventId = 1971, EventName = "Git.TrackedFilesFailed", Level = LogLevel.Warning, Message = "git ls-files failed with exit code {ExitCode} (timed out: {TimedOut})")]
    private partial void LogFailed(int exitCode, bool timedOut);
}
