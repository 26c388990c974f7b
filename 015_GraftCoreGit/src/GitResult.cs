namespace Graft.Core.Git;

using System.Text;

/// <summary>
/// The outcome of running a git command: its exit code, captured streams, and elapsed time.
/// The standard output is captured as raw bytes; tree and blame contents are binary-safe and may
/// contain NUL bytes, so decoding is left to the caller (<see cref="StandardOutputText"/>).
/// </summary>
public sealed record GitResult
{
    /// <summary>Process exit code; <c>-1</c> indicates the process could not be started or was stopped.</summary>
    public required int ExitCode { get; init; }

    /// <summary>Whether the command was stopped because its timeout elapsed or cancellation was requested.</summary>
    public bool TimedOut { get; init; }

    /// <summary>Captured standard error text.</summary>
    public required string StandardError { get; init; }

    /// <summary>Whether standard error was truncated to the configured bound.</summary>
    public bool StandardErrorTruncated { get; init; }

    /// <summary>Captured standard output as raw bytes. CRLF text is preserved as emitted by git.</summary>
    public ReadOnlyMemory<byte> StandardOutput { get; init; }

    /// <summary>Number of standard output bytes actually read, which can exceed <c>StandardOutput.Length</c> when bounded.</summary>
    public required long StandardOutputBytes { get; init; }

    /// <summary>Wall-clock time the process ran.</summary>
    public required TimeSpan Elapsed { get; init; }

    /// <summary>Indicates whether the command completed successfully (zero exit code and not timed out).</summary>
    public bool Succeeded => ExitCode == 0 && !TimedOut;

    /// <summary>The captured standard output decoded as UTF-8.</summary>
    public string StandardOutputText => Encoding.UTF8.GetString(StandardOutput.Span);
}
