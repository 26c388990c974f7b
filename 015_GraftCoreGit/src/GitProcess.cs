using System.Diagnostics;
using System.Text;
using Microsoft.Extensions.Logging;

namespace Graft.Core.Git;

public sealed partial class GitProcess : IAsyncDisposable
{
	public bool HasExited { get { return process.HasExited; } }
	public int ProcessId { get { return process.Id; } }
	public const int MaxStandardErrorChars = 65536;

	/// <summary>
	/// Caps how long the wait for the exit of a killed process may take. Bounded so
	/// that a very unlucky process can not turn disposal — the single cleanup path
	/// of a use case — into an unbounded hang. A timeout is logged.
	/// </summary>
	static readonly TimeSpan exitWaitAfterKill = TimeSpan.FromSeconds(5);

	/// <summary>
	/// Caps how long completion waits for the standard error of a process that has
	/// exited — and a use case awaits completion, so without the cap a stray child
	/// can turn a clean exit into an unbounded hang. If a process exited with its
	/// standard error still open (a child holding it), the remaining output is
	/// dropped and a warning is logged.
	/// </summary>
	static readonly TimeSpan standardErrorDrainTimeout = TimeSpan.FromSeconds(5);

	readonly DateTimeOffset _startedAt = DateTimeOffset.Now;
	internal DateTimeOffset StartedAt { get { return _startedAt; } }
	readonly Process process;
	readonly ILogger logger;
	readonly string arguments;
	readonly long startTimestamp;
	readonly CountingReadStream standardOutput;
	readonly Stream? standardInput;
	readonly Task standardErrorReader;
	readonly Lock standardErrorLock = new();
	readonly StringBuilder standardError = new();
	bool standardErrorTruncated;
	int disposed;

	GitProcess(Process process, bool usesStandardInput, string arguments, ILogger logger)
	{
		this.process = process;
		this.logger = logger;
		this.arguments = arguments;
		this.startTimestamp = Stopwatch.GetTimestamp();
		this.standardOutput = new(process.StandardOutput.BaseStream);
		if (usesStandardInput)
			this.standardInput = process.StandardInput.BaseStream;
		else
			process.StandardInput.Close();
		// Reading starts at construction and runs in the background, so a full standard error pipe
		// can not block git while the caller only reads standard output.
		this.standardErrorReader = ReadStandardErrorAsync(process.StandardError);
	}

	internal event Action<GitResult>? Completed;
	public Stream StandardOutput { get { return standardOutput; } }
	public Stream StandardInput
	{
		get
		{
			return standardInput
				?? throw new InvalidOperationException($"The git command was started without standard input ({nameof(GitCommand)}.{nameof(GitCommand.UsesStandardInput)}).");
		}
	}
	internal string DisplayArguments { get { return arguments; } }
	public long StandardOutputBytes { get { return standardOutput.BytesRead; } }

	/// <summary>
	/// Closes standard input, so the git process can end its input. Idempotent —
	/// closing a stream twice is allowed.
	/// </summary>
	public void CloseStandardInput()
	{
		// Checks the field and not the process, because the process' input was already closed in
		// the constructor when it was not requested.
		if (standardInput is not null)
			process.StandardInput.Close();
	}

	/// <summary>
	/// Runs until the git process has exited. Throws when cancelled; the use case is
	/// then responsible for ending the process (<see cref="Kill"/>).
	/// </summary>
	public async Task<GitResult> WaitForExitAsync(CancellationToken cancellationToken)
	{
		await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
		return await CompleteAsync().ConfigureAwait(false);
	}

	/// <summary>
	/// Kills the whole process tree of the git process; no-op once it has exited.
	/// Killing closes the standard output pipe, so a reader of
	/// <see cref="StandardOutput"/> stops.
	/// </summary>
	public void Kill()
	{
		Kill("requested");
	}

	public async ValueTask DisposeAsync()
	{
		// Only the first call proceeds; the exchange makes concurrent or repeated disposal a
		// no-op.
		if (Interlocked.Exchange(ref disposed, 1) != 0) return;
		try
		{
			// The exit wait runs only when this call actually killed the process. An already
			// exited process needs no wait, and a failed kill has nothing to wait for.
			if (Kill("disposed"))
				await WaitForExitAfterKillCoreAsync().ConfigureAwait(false);
			// Waits for the standard error reader even after a kill, so it does not run on against
			// a disposed process; the wait is bounded by the drain timeout.
			await DrainStandardErrorAsync().ConfigureAwait(false);
		}
		finally
		{
			// In the finally block, so the process handle is released even when a wait throws.
			process.Dispose();
		}
	}

	internal bool Kill(string reason)
	{
		try
		{
			// HasExited throws InvalidOperationException when no process is associated; that is
			// handled by the filter below.
			if (process.HasExited)
				return false;
			process.Kill(entireProcessTree: true);
			var elapsedMs = Stopwatch.GetElapsedTime(startTimestamp).TotalMilliseconds;
			LogKilled(arguments, process.Id, reason, elapsedMs);
			return true;
		}
		catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
		{
			LogKillFailed(exception, arguments, reason);
			return false;
		}
	}

	internal async Task<GitResult> WaitForExitAfterKillAsync()
	{
		await WaitForExitAfterKillCoreAsync().ConfigureAwait(false);
		return await CompleteAsync().ConfigureAwait(false);
	}

	async Task WaitForExitAfterKillCoreAsync()
	{
		try
		{
			// WaitAsync bounds only this wait; the underlying wait for exit keeps running after a
			// timeout.
			await process.WaitForExitAsync(CancellationToken.None).WaitAsync(exitWaitAfterKill).ConfigureAwait(false);
		}
		catch (TimeoutException exception)
		{
			LogExitWaitTimedOut(exception, arguments, process.Id, exitWaitAfterKill.TotalMilliseconds);
		}
	}

	async Task<GitResult> CompleteAsync()
	{
		// Elapsed is taken before the drain, so the reported time does not include waiting for
		// standard error.
		var elapsed = Stopwatch.GetElapsedTime(startTimestamp);
		await DrainStandardErrorAsync().ConfigureAwait(false);
		string standardError;
		bool truncated;
		// The reader task can still be appending after a drain timeout, so the snapshot is taken
		// under the same lock.
		using (standardErrorLock.EnterScope())
		{
			standardError = this.standardError.ToString();
			truncated = standardErrorTruncated;
		}
		var result = new GitResult
		{
			ExitCode = process.HasExited ? process.ExitCode : -1,
			StandardError = standardError,
			StandardErrorTruncated = truncated,
			StandardOutputBytes = standardOutput.BytesRead,
			Elapsed = elapsed,
		};
		LogExited(arguments, result.ExitCode, elapsed.TotalMilliseconds, result.StandardOutputBytes, standardError.Length);
		if (standardError.Length > 0)
			LogStandardError(result.ExitCode, truncated, standardError);
		// Raised on every completion, so a caller that both waits and waits after a kill can see
		// it twice.
		Completed?.Invoke(result);
		return result;
	}

	async Task DrainStandardErrorAsync()
	{
		try
		{
			await standardErrorReader.WaitAsync(standardErrorDrainTimeout).ConfigureAwait(false);
		}
		catch (TimeoutException exception)
		{
			LogStandardErrorDrainTimedOut(exception, arguments, standardErrorDrainTimeout.TotalMilliseconds);
		}
	}

	async Task ReadStandardErrorAsync(StreamReader reader)
	{
		var buffer = new char[4096];
		try
		{
			// The `is > 0 and var read` pattern stops on end of stream (0). The loop ends only
			// when every writer to the pipe has closed it, which a surviving child can delay past
			// the exit of git itself.
			while (await reader.ReadAsync(buffer.AsMemory()).ConfigureAwait(false) is > 0 and var read)
			{
				using (standardErrorLock.EnterScope())
				{
					// Once the cap is reached, remaining is 0, so later chunks append nothing but
					// still set the truncated flag. Example: 65000 chars held and 4096 read gives
					// remaining 536; 536 are kept and truncated becomes true.
					var remaining = MaxStandardErrorChars - standardError.Length;
					standardError.Append(buffer, 0, Math.Min(remaining, read));
					standardErrorTruncated |= read > remaining;
				}
			}
		}
		catch (Exception exception) when (exception is IOException or ObjectDisposedException)
		{
			// The pipe being gone because the process was killed or disposed is expected.
			LogStandardErrorReadFailed(exception, arguments);
		}
	}

	void LogStandardError(int exitCode, bool truncated, string standardError)
	{
		// The check comes first so redaction runs only when the trace message will be written.
		if (logger.IsEnabled(LogLevel.Trace))
		{
			var redacted = GitProcessRunner.RedactCredentials(standardError);
			LogStandardError(arguments, exitCode, truncated, redacted);
		}
	}

	internal static GitProcess Start(ProcessStartInfo startInfo, bool usesStandardInput, string arguments, ILogger logger)
	{
		var process = new Process { StartInfo = startInfo };
		try
		{
			process.Start();
			return new GitProcess(process, usesStandardInput, arguments, logger);
		}
		catch
		{
			// Start may throw, for example when the executable can not be found; the process
			// object is disposed before the exception goes on.
			process.Dispose();
			throw;
		}
	}

	[LoggerMessage(EventId = 1002, EventName = "Git.ProcessExited", Level = LogLevel.Debug,
		Message = "git {Arguments} exited with code {ExitCode} in {ElapsedMs} ms, stdout {StdoutBytes} bytes, stderr {StderrChars} chars")]
	partial void LogExited(string arguments, int exitCode, double elapsedMs, long stdoutBytes, int stderrChars);

	[LoggerMessage(EventId = 1003, EventName = "Git.ProcessStandardError", Level = LogLevel.Trace,
		Message = "git {Arguments} (exit code {ExitCode}) stderr (truncated: {Truncated}): {StandardError}")]
	partial void LogStandardError(string arguments, int exitCode, bool truncated, string standardError);

	[LoggerMessage(EventId = 1005, EventName = "Git.ProcessKilled", Level = LogLevel.Debug,
		Message = "Killed process tree of git {Arguments} (pid {ProcessId}, reason {Reason}) after {ElapsedMs} ms")]
	partial void LogKilled(string arguments, int processId, string reason, double elapsedMs);

	[LoggerMessage(EventId = 1006, EventName = "Git.ProcessKillFailed", Level = LogLevel.Warning,
		Message = "Could not kill git {Arguments} (reason {Reason})")]
	partial void LogKillFailed(Exception exception, string arguments, string reason);

	[LoggerMessage(EventId = 1007, EventName = "Git.ProcessExitWaitTimedOut", Level = LogLevel.Warning,
		Message = "git {Arguments} (pid {ProcessId}) did not exit within {TimeoutMs} ms after kill")]
	partial void LogExitWaitTimedOut(Exception exception, string arguments, int processId, double timeoutMs);

	[LoggerMessage(EventId = 1008, EventName = "Git.StandardErrorDrainTimedOut", Level = LogLevel.Warning,
		Message = "stderr of git {Arguments} was not closed within {TimeoutMs} ms after exit; the rest is dropped")]
	partial void LogStandardErrorDrainTimedOut(Exception exception, string arguments, double timeoutMs);

	[LoggerMessage(EventId = 1009, EventName = "Git.StandardErrorReadFailed", Level = LogLevel.Debug,
		Message = "Reading stderr of git {Arguments} stopped early")]
	partial void LogStandardErrorReadFailed(Exception exception, string arguments);

	/// <summary>
	/// Counts the bytes read from the git process' standard output.
	/// </summary>
	sealed class CountingReadStream(Stream inner) : Stream
	{
		Stream inner = inner;
		long _bytesRead;
		public long BytesRead { get { return Interlocked.Read(in _bytesRead); } }

		public override bool CanRead { get { return true; } }
		public override bool CanSeek { get { return false; } }
		public override bool CanWrite { get { return false; } }
		public override long Length { get { throw new NotSupportedException(); } }
		public override long Position
		{
			get { throw new NotSupportedException(); }
			set { throw new NotSupportedException(); }
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			return Count(inner.Read(buffer, offset, count));
		}

		public override int Read(Span<byte> buffer)
		{
			return Count(inner.Read(buffer));
		}

		public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
		{
			var read = await inner.ReadAsync(buffer.AsMemory(offset, count), cancellationToken).ConfigureAwait(false);
			return Count(read);
		}

		public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
		{
			var read = await inner.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
			return Count(read);
		}

		public override void Flush()
		{
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new NotSupportedException();
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Adds read counts with Interlocked so BytesRead can be read from another thread while a
		/// read is in progress.
		/// </summary>
		int Count(int read)
		{
			Interlocked.Add(ref _bytesRead, read);
			return read;
		}
	}
}
