/*
 * Launches git processes with fixed global options, a cleaned environment and redirected streams,
 * and runs them to completion. Start builds the start info through CreateStartInfo, logs the
 * launch with any URL credentials redacted, and forwards the process's Completed notification to
 * CommandCompleted. The streaming RunAsync combines a per-command timeout with the caller's token,
 * writes standard input while the reader runs, drains leftover output, then awaits exit; the
 * buffering RunAsync wraps it around a memory stream. RunAsync disposes the process itself, except
 * when a cancelled command that is not killed is handed to FinishInBackgroundAsync, which then
 * owns disposal.
 */
using System.Buffers;
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace Graft.Core.Git;

public sealed partial class GitProcessRunner
{
    /// <summary>Added to background reads so they take no optional locks.</summary>
    internal const string NoOptionalLocksOption = "--no-optional-locks";

    /// <summary>Global options prepended to every invocation.</summary>
    internal static readonly IReadOnlyList<string> GlobalOptions = ["-c", "core.quotepath=off"];

    /// <summary>Location-override variables removed from inherited environments.</summary>
    internal static readonly IReadOnlyList<string> InheritedLocationVariables =
    [
        "GIT_DIR",
        "GIT_WORK_TREE",
        "GIT_INDEX_FILE",
        "GIT_OBJECT_DIRECTORY",
        "GIT_ALTERNATE_OBJECT_DIRECTORIES",
        "GIT_COMMON_DIR",
        "GIT_NAMESPACE",
    ];

    private readonly string _gitExecutablePath;
    private readonly ILogger<GitProcessRunner> _logger;
    /// <summary>
    /// Runner-wide variables, applied before each command's own environment so a command can
    /// override or remove them.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string>? _environment;

    public GitProcessRunner(
        string gitExecutablePath,
        ILogger<GitProcessRunner> logger,
        IReadOnlyDictionary<string, string>? environment = null
    )
    {
        // A null, empty or whitespace path and a null logger are rejected here, while environment
        // may be null.
        ArgumentException.ThrowIfNullOrWhiteSpace(gitExecutablePath);
        ArgumentNullException.ThrowIfNull(logger);

        _gitExecutablePath = gitExecutablePath;
        _logger = logger;
        _environment = environment;
    }

    public string GitExecutablePath => _gitExecutablePath;

    /// <summary>Reports a command after it has completed; it is the hook for aggregate
    /// diagnostics such as command breakdowns by command.</summary>
    public event EventHandler<GitCommandCompletedEventArgs>? CommandCompleted;

    /// <summary>
    /// Starts the command with its standard streams redirected. The caller owns disposal of the
    /// returned process.
    /// </summary>
    public GitProcess Start(GitCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);

        var startInfo = CreateStartInfo(_gitExecutablePath, command, _environment);
        // Formatted from the final ArgumentList rather than command.Arguments, so the log shows
        // the global options and --no-optional-locks too, with credentials redacted.
        var arguments = FormatArguments(startInfo.ArgumentList);
        GitProcess process;
        try
        {
            process = GitProcess.Start(startInfo, command.UsesStandardInput, arguments, _logger);
        }
        catch (Exception exception) when (
            exception is Win32Exception or InvalidOperationException or PlatformNotSupportedException
        )
        {
            // Only the three launch failure types are logged here; `throw;` rethrows them with
            // their original stack, and any other exception passes through unlogged.
            LogStartFailed(exception, _gitExecutablePath, arguments, command.WorkingDirectory ?? string.Empty);
            throw;
        }

        LogStarted(arguments, command.WorkingDirectory ?? string.Empty, process.ProcessId, command.IsBackgroundRead);
        // Subscribed only after a successful start, so a launch that throws never reports
        // completion.
        process.Completed += result => ReportCompleted(command, process, result);

        return process;
    }

    /// <summary>
    /// Runs the command and buffers its standard output in memory.
    /// </summary>
    public async Task<GitResult> RunAsync(GitCommand command, CancellationToken cancellationToken)
    {
        // The buffer is disposed on return, but GetBuffer hands out its internal array without
        // copying, and that array stays valid after disposal.
        using var buffer = new MemoryStream();
        var result = await RunAsync(
                command,
                (output, token) => new ValueTask(output.CopyToAsync(buffer, token)),
                cancellationToken
            )
            .ConfigureAwait(false);

        // GetBuffer may be longer than the data, so the slice stops at Length: 10 bytes written
        // into a 256-byte capacity give a 10-byte memory.
        return result with
        {
            StandardOutput = new ReadOnlyMemory<byte>(buffer.GetBuffer(), 0, (int)buffer.Length),
        };
    }

    /// <summary>
    /// The limit for commands that feed git input and wait on its answer (<see cref="GitCommand.StandardInput"/>).
    /// </summary>
    public TimeSpan ReadTimeout { get; init; } = GitCommand.DefaultTimeout;

    /// <summary>
    /// Runs the command and hands its standard output to <paramref name="readOutput"/> as it
    /// arrives. Output the reader leaves unread is drained before git is awaited. An exception from
    /// the reader ends git and reaches the caller; the command's own timeout ends git and comes back
    /// as a result with <see cref="GitResult.TimedOut"/> set; the caller's cancellation throws.
    /// </summary>
    public async Task<GitResult> RunAsync(
        GitCommand command,
        Func<Stream, CancellationToken, ValueTask> readOutput,
        CancellationToken cancellationToken
    )
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(readOutput);
        cancellationToken.ThrowIfCancellationRequested();

        // A separate timeout source lets the catch below tell a timeout, which is returned as a
        // result, from the caller's cancellation, which is rethrown. An infinite timeout never
        // arms it.
        using var timeout = new CancellationTokenSource();
        if (command.Timeout != Timeout.InfiniteTimeSpan)
        {
            timeout.CancelAfter(command.Timeout);
        }

        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
        var process = Start(command);
        // Set once FinishInBackgroundAsync owns the process, so the finally block must not dispose
        // it as well.
        var handedOff = false;
        try
        {
            // Runs inside the try, so an exception from the callback still disposes the process.
            command.OnProcessCreated?.Invoke(process);
            // Input is written alongside the read, so neither pipe can fill while git waits on the
            // other.
            var input = WriteInputAsync(process, command.StandardInput, stop.Token);
            try
            {
                await readOutput(process.StandardOutput, stop.Token).ConfigureAwait(false);
                // Draining what the reader left keeps git from blocking on a full stdout pipe
                // before it can exit.
                await process.StandardOutput.CopyToAsync(Stream.Null, stop.Token).ConfigureAwait(false);
                // Awaited after the output is read; WriteInputAsync swallows pipe and cancellation
                // errors, so this only waits for it to finish.
                await input.ConfigureAwait(false);
                return await process.WaitForExitAsync(stop.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException exception) when (stop.IsCancellationRequested)
            {
                LogStoppedEarly(exception, process.DisplayArguments);
                // If the caller's token is not cancelled, the timeout fired: git is killed and a
                // TimedOut result is returned instead of an exception.
                if (!cancellationToken.IsCancellationRequested)
                {
                    process.Kill("timeout");
                    var killed = await process.WaitForExitAfterKillAsync().ConfigureAwait(false);
                    LogTimedOut(process.DisplayArguments, command.Timeout.TotalMilliseconds, killed.Elapsed.TotalMilliseconds);
                    return killed with { TimedOut = true };
                }

                // On caller cancellation, background reads and commands that ask for it are
                // killed; the rest finish on their own in the background.
                if (command.KillOnCancellation || command.IsBackgroundRead)
                {
                    process.Kill("cancelled");
                }
                else
                {
                    handedOff = true;
                    _ = FinishInBackgroundAsync(process, command.Timeout);
                }

                throw;
            }
        }
        finally
        {
            if (!handedOff)
            {
                await process.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// A null input writes nothing and leaves standard input open, while a non-null one is written,
    /// flushed and then closed.
    /// </summary>
    private static async Task WriteInputAsync(GitProcess process, ReadOnlyMemory<byte>? input, CancellationToken cancellationToken)
    {
        if (input is not { } bytes)
        {
            return;
        }

        try
        {
            await process.StandardInput.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
            await process.StandardInput.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or OperationCanceledException or ObjectDisposedException)
        {
            // git may stop reading early (or be stopped); its exit code tells the rest.
        }
        finally
        {
            try
            {
                // Closing the pipe gives git end-of-file on its input. It runs in finally, so it
                // also happens after a failed or cancelled write.
                process.CloseStandardInput();
            }
            catch (IOException)
            {
                // A pipe git has already closed.
            }
        }
    }

    /// <summary>A cancelled write the caller no longer waits on runs on, drained, within its own limit.</summary>
    private static async Task FinishInBackgroundAsync(GitProcess process, TimeSpan limit)
    {
        // Nothing awaits this task, so every expected failure is caught here. Its limit starts at
        // the hand-off: with a 30 s timeout and cancellation at 10 s, git may run until about 40
        // s.
        try
        {
            using var timeout = new CancellationTokenSource();
            if (limit != Timeout.InfiniteTimeSpan)
            {
                timeout.CancelAfter(limit);
            }

            // Output is drained so git does not block on a full pipe while it finishes.
            await process.StandardOutput.CopyToAsync(Stream.Null, timeout.Token).ConfigureAwait(false);
            await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is OperationCanceledException or IOException or ObjectDisposedException)
        {
            // Disposal below kills what is still running.
        }
        finally
        {
            await process.DisposeAsync().ConfigureAwait(false);
        }
    }

    private void ReportCompleted(GitCommand command, GitProcess process, GitResult result)
    {
        // Copying the delegate to a local keeps an unsubscribe between the null check and the call
        // from leaving it null.
        var handler = CommandCompleted;
        if (handler is null)
        {
            return;
        }

        handler(
            this,
            new GitCommandCompletedEventArgs
            {
                Arguments = FormatArguments(command.Arguments),
                WorkingDirectory = command.WorkingDirectory,
                StartedAt = process.StartedAt,
                Duration = result.Elapsed,
                ExitCode = result.ExitCode,
                IsBackgroundRead = command.IsBackgroundRead,
            }
        );
    }

    /// <summary>
    /// Steps run in this order: drop inherited location variables, add the global options, add
    /// --no-optional-locks for background reads, add the command's arguments, apply the runner then
    /// command environments, and finally force GIT_TERMINAL_PROMPT. A background read of ["status"]
    /// therefore runs `-c core.quotepath=off --no-optional-locks status`.
    /// </summary>
    internal static ProcessStartInfo CreateStartInfo(
        string gitExecutablePath,
        GitCommand command,
        IReadOnlyDictionary<string, string>? runnerEnvironment = null
    )
    {
        var startInfo = new ProcessStartInfo(gitExecutablePath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
            StandardErrorEncoding = Encoding.UTF8,
            WorkingDirectory = command.WorkingDirectory ?? string.Empty,
        };

        // Removed before the environment dictionaries are applied, so the runner or command can
        // still set these explicitly.
        foreach (var locationVariable in InheritedLocationVariables)
        {
            startInfo.Environment.Remove(locationVariable);
        }

        foreach (var globalOption in GlobalOptions)
        {
            startInfo.ArgumentList.Add(globalOption);
        }

        if (command.IsBackgroundRead)
        {
            startInfo.ArgumentList.Add(NoOptionalLocksOption);
        }

        foreach (var argument in command.Arguments)
        {
            // A null argument throws ArgumentNullException naming the command parameter; the
            // partly built start info is then discarded.
            ArgumentNullException.ThrowIfNull(argument, nameof(command));
            startInfo.ArgumentList.Add(argument);
        }

        ApplyEnvironment(startInfo, runnerEnvironment);
        ApplyEnvironment(startInfo, command.Environment);

        // Set after both dictionaries, so no configured environment can turn terminal prompting
        // back on.
        startInfo.Environment["GIT_TERMINAL_PROMPT"] = "0";
        if (command.IsBackgroundRead)
        {
            startInfo.Environment["GIT_OPTIONAL_LOCKS"] = "0";
        }

        return startInfo;
    }

    /// <summary>
    /// Generic over a nullable reference type so that dictionaries with string values and with
    /// string? values can both be passed. A null value removes the variable, which lets a command
    /// unset one that the parent, the runner or an earlier step set.
    /// </summary>
    private static void ApplyEnvironment<TValue>(
        ProcessStartInfo startInfo,
        IReadOnlyDictionary<string, TValue>? environment
    )
        where TValue : class?
    {
        if (environment is null)
        {
            return;
        }

        foreach (var (key, value) in environment)
        {
            if (value is null)
            {
                startInfo.Environment.Remove(key);
            }
            else
            {
                startInfo.Environment[key] = value as string;
            }
        }
    }

    /// <summary>
    /// Builds display text only; the process receives ArgumentList directly. Empty arguments,
    /// arguments with whitespace and arguments with quotes are wrapped in quotes, with inner quotes
    /// backslash-escaped, so `-m` then `a "b"` shows as `-m "a \"b\""` and an empty argument as
    /// `""`.
    /// </summary>
    internal static string FormatArguments(IEnumerable<string> arguments)
    {
        var builder = new StringBuilder();
        foreach (var argument in arguments)
        {
            if (builder.Length > 0)
            {
                builder.Append(' ');
            }

            if (argument.Length == 0 || argument.Any(char.IsWhiteSpace) || argument.Contains('"'))
            {
                builder.Append('"').Append(argument.Replace("\"", "\\\"", StringComparison.Ordinal)).Append('"');
            }
            else
            {
                builder.Append(argument);
            }
        }

        // Redaction runs on the whole joined string, so it also covers URLs that were quoted.
        return RedactCredentials(builder.ToString());
    }

    /// <summary>
    /// Clones and fetches can name URLs that carry embedded credentials, so the user
    /// information must never reach the log.
    /// </summary>
    internal static string RedactCredentials(string text) =>
        UrlUserInfo().Replace(text, "$1***@");

    [GeneratedRegex(@"([A-Za-z][A-Za-z0-9+.\-]*://)[^/\s@]+@")]
    private static partial Regex UrlUserInfo();

    [LoggerMessage(
        EventId = 1000,
        EventName = "Git.ProcessStarted",
        Level = LogLevel.Trace,
        Message =
            "Started git {Arguments} in {WorkingDirectory} (pid {ProcessId}, background read {IsBackgroundRead})"
    )]
    private partial void LogStarted(string arguments, string workingDirectory, int processId, bool isBackgroundRead);

    [LoggerMessage(
        EventId = 1001,
        EventName = "Git.ProcessStartFailed",
        Level = LogLevel.Error,
        Message = "Could not start {GitExecutablePath} {Arguments} in {WorkingDirectory}"
    )]
    private partial void LogStartFailed(
        Exception exception,
        string gitExecutablePath,
        string arguments,
        string workingDirectory
    );

    /// <summary>
    /// TimeoutMs is the configured limit, and ElapsedMs is taken from the result after the kill, so
    /// it can run somewhat past the limit.
    /// </summary>
    [LoggerMessage(
        EventId = 1004,
        EventName = "Git.ProcessTimedOut",
        Level = LogLevel.Warning,
        Message = "git {Arguments} timed out after {TimeoutMs} ms and was killed (ran {ElapsedMs} ms)"
    )]
    private partial void LogTimedOut(string arguments, double timeoutMs, double elapsedMs);

    /// <summary>
    /// Logged for both the timeout and the caller's cancellation, before RunAsync decides between
    /// them.
    /// </summary>
    [LoggerMessage(
        EventId = 1010,
        EventName = "Git.ProcessStoppedEarly",
        Level = LogLevel.Debug,
        Message = "Reading the output of git {Arguments} stopped after cancellation or timeout"
    )]
    private partial void LogStoppedEarly(Exception exception, string arguments);
}
