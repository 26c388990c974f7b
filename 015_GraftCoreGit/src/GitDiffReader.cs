using System.Diagnostics;
using Microsoft.Extensions.Logging;
using System.Threading;
using System.Threading.Tasks;

namespace Graft.Core.Git;

/// <summary>
/// Reads the diff of individual files via one git process each.
/// </summary>
public sealed partial class GitDiffReader
{
    /// <summary>
    /// An unlimited diff buffers the whole raw patch and parses it into strings, so its memory is
    /// well above the raw output's cap — a limit is required. The default cap is 5 MiB of output.
    /// </summary>
    public const long DefaultMaxBytes = 5 * 1024 * 1024;

    private readonly GitProcessRunner _runner;
    private readonly ILogger<GitDiffReader> _logger;
    private readonly long _maxBytes;

    public GitDiffReader(
        GitProcessRunner runner,
        ILogger<GitDiffReader> logger,
        long maxBytes = DefaultMaxBytes)
    {
        ArgumentNullException.ThrowIfNull(runner);
        ArgumentNullException.ThrowIfNull(logger);
        // A limit of zero would make every non-empty diff TooLarge, so at least one byte is
        // required.
        ArgumentOutOfRangeException.ThrowIfLessThan(maxBytes, 1L);

        _runner = runner;
        _logger = logger;
        _maxBytes = maxBytes;
    }

    /// <summary>
    /// Reads the diff of <paramref name="relativePath"/> against the checkout's <c>HEAD</c>.
    /// When the repository has no commit yet, or git shows no diff for a file it does not track,
    /// the file is read from the disk and reported as all added. A file larger than the limit is
    /// reported as <see cref="GitFileDiff.TooLarge"/>; a file git does not know that is missing
    /// from the disk as well raises <see cref="FileNotFoundException"/>.
    /// </summary>
    public async Task<GitFileDiff> ReadAsync(
        string repositoryPath, string relativePath, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);

        var started = Stopwatch.GetTimestamp();
        // On Windows the path can arrive with backslash separators. git's pathspec matching
        // treats a backslash as a plain character and matches nothing, so the separators are
        // normalised first. --literal-pathspecs keeps glob characters or a leading ':' literal.
        var pathspec = Path.DirectorySeparatorChar == '\\' ?
            relativePath.Replace('\\', '/') :
            relativePath;

        // A file already known to be larger than the diff limit is not read at all — the raw patch
        // and the parsed hunks would each need to hold it in memory several times over.
        var fullPath = Path.Combine(repositoryPath, relativePath);
        var file = new FileInfo(fullPath);
        // The size check only applies to a file that exists; a deleted file falls through to git,
        // whose output is then bounded by the stream limit instead.
        if (file.Exists && file.Length > _maxBytes)
        {
            LogTooLarge(relativePath, "file", file.Length, _maxBytes);
            return Done(relativePath, GitFileDiff.TooLarge, started);
        }

        using var output = new MemoryStream();
        var result = await RunLimitedAsync(
                CreateCommand(repositoryPath, "--literal-pathspecs", "diff", "--no-color",
                    "--no-ext-diff", "--no-textconv", "-U3", "HEAD", "--", pathspec),
                output, cancellationToken)
            .ConfigureAwait(false);
        // Null means the stream copy passed the limit and git was stopped mid-read, so the buffer
        // holds a truncated patch that must not be parsed.
        if (result is null)
        {
            LogTooLarge(relativePath, "diff", output.Length, _maxBytes);
            return Done(relativePath, GitFileDiff.TooLarge, started);
        }

        if (!result.Succeeded)
        {
            // An unborn HEAD means the repository has no commit yet, so there is nothing to
            // compare against: the file is read from the disk as added. A timed-out run is never
            // taken for an unborn HEAD.
            if (!result.TimedOut && await GitHeadProbe
                    .IsUnbornAsync(_runner, repositoryPath, cancellationToken)
                    .ConfigureAwait(false))
            {
                return await ReadFromDiskAsync(
                        fullPath, relativePath, "unborn HEAD", started, cancellationToken)
                    .ConfigureAwait(false);
            }

            // Fail always throws, so a failed run never reaches the parse below with partial or
            // empty output.
            Fail(relativePath, result);
        }

        // Any output at all is treated as a real diff; an empty stdout is ambiguous between
        // unchanged and untracked, which is why the index is asked next.
        if (output.Length > 0)
        {
            // GetBuffer exposes the stream's whole backing array, which is usually longer than the
            // written data, so the span is cut to Length; the cast cannot overflow because Length
            // stays at or below the byte limit.
            return Done(
                relativePath, GitDiffParser.Parse(output.GetBuffer().AsSpan(0, (int)output.Length)), started);
        }

        // No diff against HEAD: a file in the index is unchanged, while one git does not track
        // is read from the disk and reported as all added.
        return await IsTrackedAsync(repositoryPath, pathspec, cancellationToken).ConfigureAwait(false)
            ? Done(relativePath, GitFileDiff.Unchanged, started)
            : await ReadFromDiskAsync(
                    fullPath, relativePath, "untracked", started, cancellationToken)
                .ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the diff of the file a commit changed, against its first parent — a committed file is
    /// always tracked, so no disk fallback applies. <paramref name="parent"/> is <c>null</c> for
    /// the parentless root commit, which diffs against the empty tree. For a rename or copy,
    /// <paramref name="oldPath"/> is the source side, passed along so git can pair both sides.
    /// </summary>
    public async Task<GitFileDiff> ReadCommitAsync(
        string repositoryPath,
        string commit,
        string? parent,
        string relativePath,
        string? oldPath,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoryPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(commit);
        ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);
        // A revision that starts with a dash would be read by git as an option, so it is rejected
        // before it reaches the argument list.
        GitRevisions.ThrowIfOption(commit, nameof(commit));

        var started = Stopwatch.GetTimestamp();
        var arguments = new List<string>
        {
            "--literal-pathspecs", "diff-tree", "-p", "--no-commit-id", "--no-color", "--no-ext-diff",
            "--no-textconv", "-U3", "-M",
        };
        if (parent is null)
        {
            // A root commit has no parent to diff against; --root makes diff-tree show its files
            // as added from the empty tree.
            arguments.Add("--root");
        }
        else
        {
            GitRevisions.ThrowIfOption(parent, nameof(parent));
            arguments.Add(parent);
        }

        arguments.Add(commit);
        arguments.Add("--");
        // Pathspecs use forward slashes; the source side of a rename is passed as well, so the
        // rename stays within the pathspec.
        if (oldPath is not null)
        {
            // Unlike ReadAsync, the separators are replaced on every platform, so a backslash
            // inside a Unix file name is also turned into a slash here.
            arguments.Add(oldPath.Replace('\\', '/'));
        }

        arguments.Add(relativePath.Replace('\\', '/'));

        using var output = new MemoryStream();
        var result = await RunLimitedAsync(CreateCommand(repositoryPath, [.. arguments]), output, cancellationToken)
            .ConfigureAwait(false);
        if (result is null)
        {
            LogTooLarge(relativePath, "diff", output.Length, _maxBytes);
            return Done(relativePath, GitFileDiff.TooLarge, started);
        }

        if (!result.Succeeded)
        {
            Fail(relativePath, result);
        }

        // An empty patch for a path the commit touched is reported as Unchanged rather than as an
        // error.
        var diff = output.Length > 0
            ? GitDiffParser.Parse(output.GetBuffer().AsSpan(0, (int)output.Length))
            : GitFileDiff.Unchanged;

        return Done(relativePath, diff, started);
    }

    /// <summary>
    /// Reads the textual diff of two regular files outside any repository, via
    /// <c>git diff --no-index</c>. Both files are diffed as they are; a file over the size limit
    /// comes back <see cref="GitFileDiff.TooLarge"/> without a git process.
    /// </summary>
    public async Task<GitFileDiff> ReadNoIndexAsync(
        string oldPath, string newPath, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(oldPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(newPath);

        var started = Stopwatch.GetTimestamp();
        // Both sides are checked before git starts; one oversized side is enough, and the result
        // is always reported under the new path.
        foreach (var path in (string[])[oldPath, newPath])
        {
            var file = new FileInfo(path);
            if (file.Exists && file.Length > _maxBytes)
            {
                LogTooLarge(path, "file", file.Length, _maxBytes);
                return Done(newPath, GitFileDiff.TooLarge, started);
            }
        }

        using var output = new MemoryStream();
        // No working directory is set here, since --no-index compares the two paths as given
        // rather than anything in a repository.
        var command = new GitCommand
        {
            Arguments =
            [
                "diff", "--no-index", "--no-color", "--no-ext-diff", "--no-textconv", "-U3",
                "--", oldPath, newPath,
            ],
            IsBackgroundRead = true,
        };
        var result = await RunLimitedAsync(command, output, cancellationToken).ConfigureAwait(false);
        if (result is null)
        {
            LogTooLarge(newPath, "diff", output.Length, _maxBytes);
            return Done(newPath, GitFileDiff.TooLarge, started);
        }

        // Exit code 1 is the documented "files differ", not a failure.
        if (result.TimedOut || result.ExitCode is not (0 or 1))
        {
            Fail(newPath, result);
        }

        var diff = output.Length > 0
            ? GitDiffParser.Parse(output.GetBuffer().AsSpan(0, (int)output.Length))
            : GitFileDiff.Unchanged;

        return Done(newPath, diff, started);
    }

    // Copies a diff's output into the target, but abandons the read once it passes the size
    // limit: git is terminated and TooLarge reported, instead of the whole stream first being
    // buffered and the limit checked afterwards. Returns null when that happens.
    private async Task<GitResult?> RunLimitedAsync(
        GitCommand command, MemoryStream output, CancellationToken cancellationToken)
    {
        try
        {
            return await _runner.RunAsync(
                    command,
                    async (stream, ct) => await CopyLimitedAsync(stream, output, ct).ConfigureAwait(false),
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (DiffTooLargeException)
        {
            return null;
        }
    }

    private async ValueTask CopyLimitedAsync(Stream source, MemoryStream target, CancellationToken cancellationToken)
    {
        var buffer = new byte[16 * 1024];
        int read;
        while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
        {
            // The check runs before the write, so the target never holds more than the limit: with
            // a 5 MiB limit and 5 MiB minus 100 bytes already buffered, a 16 KiB read throws
            // instead of being kept.
            if (target.Length + read > _maxBytes)
            {
                throw new DiffTooLargeException();
            }

            target.Write(buffer, 0, read);
        }
    }

    private async Task<GitFileDiff> ReadFromDiskAsync(
        string fullPath, string relativePath, string reason, long started, CancellationToken cancellationToken)
    {
        LogReadFromDisk(relativePath, reason);
        byte[] content;
        try
        {
            // FileShare.ReadWrite and Delete let the editor or git keep writing, or delete, the
            // file while it is read; the read is not size-checked, so a file that grows after the
            // earlier length check is read in full.
            await using var stream = new FileStream(
                fullPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete,
                bufferSize: 64 * 1024,
                useAsync: true);
            using var copy = new MemoryStream();
            await stream.CopyToAsync(copy, cancellationToken).ConfigureAwait(false);
            content = copy.ToArray();
        }
        catch (FileNotFoundException)
        {
            throw new FileNotFoundException(
                $"'{relativePath}' is unknown to git and does not exist on the disk.", fullPath);
        }
        catch (DirectoryNotFoundException)
        {
            throw new FileNotFoundException(
                $"'{relativePath}' is unknown to git and does not exist on the disk.", fullPath);
        }

        return Done(relativePath, GitDiffParser.CreateAddedFile(content), started);
    }

    private GitFileDiff Done(string relativePath, GitFileDiff diff, long started)
    {
        LogRead(relativePath, diff.Kind, diff.Hunks.Count, Stopwatch.GetElapsedTime(started).TotalMilliseconds);

        return diff;
    }

    private void Fail(string relativePath, GitResult result)
    {
        LogFailed(relativePath, result.ExitCode, result.TimedOut);
        throw new GitCommandFailedException(
            $"git diff failed (exit code {result.ExitCode}{(result.TimedOut ? ", timed out" : string.Empty)}): {result.StandardError}",
            result);
    }

    private async Task<bool> IsTrackedAsync(string repositoryPath, string pathspec, CancellationToken cancellationToken)
    {
        var result = await _runner.RunAsync(
                CreateCommand(repositoryPath, "--literal-pathspecs", "ls-files", "--cached", "-z", "--", pathspec),
                cancellationToken)
            .ConfigureAwait(false);
        if (!result.Succeeded)
        {
            Fail(pathspec, result);
        }

        // With --cached, git lists only paths in the index, so any output at all means the file is
        // tracked; -z keeps names with special characters unquoted.
        return result.StandardOutput.Length > 0;
    }

    private static GitCommand CreateCommand(string repositoryPath, params string[] arguments) =>
        new()
        {
            Arguments = arguments,
            WorkingDirectory = repositoryPath,
            IsBackgroundRead = true,
        };

    /// <summary>
    /// Thrown from the stream consumer once the size limit is passed, aborting the read. A private
    /// type, so nothing outside this reader catches it by mistake.
    /// </summary>
    private sealed class DiffTooLargeException : Exception;

    [LoggerMessage(EventId = 1500, EventName = "Git.DiffRead", Level = LogLevel.Debug,
        Message = "Diff of {Path} read: {Kind}, {HunkCount} hunks, {ElapsedMs} ms")]
    private partial void LogRead(string path, GitFileDiffKind kind, int hunkCount, double elapsedMs);

    [LoggerMessage(EventId = 1501, EventName = "Git.DiffTooLarge", Level = LogLevel.Debug,
        Message = "Diff of {Path} skipped: {What} is larger than the limit ({Bytes} of {MaxBytes} bytes)")]
    private partial void LogTooLarge(string path, string what, long bytes, long maxBytes);

    [LoggerMessage(EventId = 1502, EventName = "Git.DiffReadFromDisk", Level = LogLevel.Debug,
        Message = "Diff of {Path}: git has no diff ({Reason}), file read from the disk as added")]
    private partial void LogReadFromDisk(string path, string reason);

    [LoggerMessage(EventId = 1503, EventName = "Git.DiffFailed", Level = LogLevel.Error,
        Message = "Reading the diff of {Path} failed (exit code {ExitCode}, timed out {TimedOut})")]
    private partial void LogFailed(string path, int exitCode, bool timedOut);
}
