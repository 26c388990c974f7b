/*
 * Runs a git command with bytes on its standard input under a linked token that also fires after
 * the runner's read timeout, with a kill registered on that token as the process is created. A
 * timeout becomes GitTimeoutException, while cancellation by the caller propagates unchanged.
 */
namespace Graft.Core.Git;

/// <summary>
/// Runs a git command with the given bytes written to its standard input
/// (<see cref="GitCommand.StandardInput"/>), killing the process when the
/// runner's read timeout elapses.
/// </summary>
internal static class GitInputRunner
{
    internal static async Task<GitResult> RunAsync(
        GitProcessRunner runner, GitCommand command, ReadOnlyMemory<byte> input, CancellationToken cancellationToken)
    {
        // Bytes already on the command are refused rather than silently replaced by the input.
        if (command.StandardInput is not null)
        {
            throw new ArgumentException("The command already carries standard-input bytes.", nameof(command));
        }

        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeout.CancelAfter(runner.ReadTimeout);
        GitCommand input_command = command with
        {
            StandardInput = input,
            KillOnCancellation = true,
            OnProcessCreated = process => timeout.Token.Register(process.Kill),
        };
        try
        {
            GitResult result = await runner.RunAsync(input_command, timeout.Token).ConfigureAwait(false);
            // The runner can also report a timeout in its result instead of throwing, so both
            // paths raise the same exception.
            return result.TimedOut ? throw new GitTimeoutException(TimedOutMessage(runner, command)) : result;
        }
        catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested &&
                                                            timeout.IsCancellationRequested)
        {
            // Reached only when the timeout, not the caller's token, caused the cancellation.
            throw new GitTimeoutException(TimedOutMessage(runner, command), exception);
        }
    }

    /// <summary>
    /// Invariant formatting keeps the seconds culture-independent, e.g. 12.5 rather than 12,5.
    /// </summary>
    private static string TimedOutMessage(GitProcessRunner runner, GitCommand command) => FormattableString.Invariant(
        $"git input command '{string.Join(' ', command.Arguments)}' in '{command.WorkingDirectory}' timed out after {runner.ReadTimeout.TotalSeconds:0.#} seconds and was killed");
}
