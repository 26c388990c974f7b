namespace Graft.Core.Git;

/// <summary>
/// One git invocation as <see cref="GitProcessRunner"/> runs it: the arguments after the runner's
/// global options, where it runs and how it is bounded.
/// </summary>
public sealed record GitCommand
{
    /// <summary>The limit a command gets when it names none.</summary>
    public static TimeSpan DefaultTimeout { get; } = TimeSpan.FromMinutes(2);

    /// <summary>The arguments after the runner's global options, subcommand first.</summary>
    public required IReadOnlyList<string> Arguments { get; init; }

    /// <summary>The directory git runs in; <see langword="null"/> keeps the process' own.</summary>
    public string? WorkingDirectory { get; init; }

    /// <summary>
    /// A read the user did not ask for: git takes no optional locks, and a cancelled read is
    /// killed.
    /// </summary>
    public bool IsBackgroundRead { get; init; }

    /// <summary>How long the command may run before it is killed; <see cref="Timeout.InfiniteTimeSpan"/> for no limit.</summary>
    public TimeSpan Timeout { get; init; } = DefaultTimeout;

    /// <summary>Variables set for this command over the runner's; a <see langword="null"/> value removes the variable.</summary>
    public IReadOnlyDictionary<string, string?>? Environment { get; init; }

    /// <summary>
    /// Whether the caller's cancellation kills git. Without it a cancelled write runs on to its
    /// end in the background, so it never leaves a half-written index or a stale lock behind.
    /// </summary>
    public bool KillOnCancellation { get; init; }

    /// <summary>Called with the process once it has started, before any output is read.</summary>
    public Action<GitProcess>? OnProcessCreated { get; init; }

    /// <summary>Bytes written to git's standard input, which is then closed.</summary>
    public ReadOnlyMemory<byte>? StandardInput { get; init; }

    /// <summary>
    /// Whether git's standard input stays open for the caller (<see cref="GitProcess.StandardInput"/>);
    /// always true when <see cref="StandardInput"/> is set.
    /// </summary>
    public bool UsesStandardInput
    {
        get => _usesStandardInput || StandardInput is not null;
        init => _usesStandardInput = value;
    }

    private readonly bool _usesStandardInput;
}

/// <summary>What <see cref="GitProcessRunner.CommandCompleted"/> reports about a finished command.</summary>
public sealed class GitCommandCompletedEventArgs : EventArgs
{
    /// <summary>The arguments as logged, with credentials redacted.</summary>
    public required string Arguments { get; init; }

    public string? WorkingDirectory { get; init; }

    public required DateTimeOffset StartedAt { get; init; }

    public required TimeSpan Duration { get; init; }

    public required int ExitCode { get; init; }

    public bool IsBackgroundRead { get; init; }
}

/// <summary>A git command that failed where the caller cannot go on without its answer.</summary>
public sealed class GitCommandFailedException : Exception
{
    public GitCommandFailedException(string message, GitResult result)
        : base(message)
    {
        Result = result;
    }

    public GitCommandFailedException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    /// <summary>The failed run, when git ran at all.</summary>
    public GitResult? Result { get; }
}

/// <summary>A git command that ran past its time limit and was killed.</summary>
public sealed class GitTimeoutException : TimeoutException
{
    public GitTimeoutException(string message)
        : base(message)
    {
    }

    public GitTimeoutException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
