using System.Diagnostics;

namespace Graft.Hosting.Secrets;

/// <summary>
/// Running a keychain lookup tool with the secret kept out of the process listing.
/// </summary>
/// <remarks>
/// <para>
/// Both platform tools take their arguments as an array and accept the value on standard input,
/// so nothing secret is ever handed to <see cref="ProcessStartInfo.Arguments"/>, where it would
/// sit in <c>ps</c> output for the tool's whole lifetime. The child environment is the caller's
/// own, unmodified; callers are expected to keep it free of any secret they were given, so the
/// value reaches only standard input.
/// </para>
/// </remarks>
internal static class SecretProcess
{
    /// <summary>Runs <paramref name="fileName"/>, optionally writing <paramref name="stdin"/> and reading its output.</summary>
    /// <returns>The exit code and captured standard output, or <c>null</c> when the tool could not be started.</returns>
    public static async Task<Outcome?> RunAsync(
        string fileName, IReadOnlyList<string> arguments, string? stdin, CancellationToken cancellationToken)
    {
        var start = new ProcessStartInfo(fileName)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8
        };

        // ArgumentList passes each entry as its own argument with no shell parsing, so a key
        // holding spaces or quotes stays a single argument.
        foreach (var argument in arguments) start.ArgumentList.Add(argument);

        using var process = new Process { StartInfo = start };

        try
        {
            // A missing tool surfaces as a Win32Exception at start; both that and a false return
            // map to null, which callers turn into Unavailable.
            if (!process.Start()) return null;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return null;
        }

        try
        {
            // Output is drained while input is still being written; a tool that decides it is done
            // early must not leave us blocked writing into a pipe nobody reads.
            var output = process.StandardOutput.ReadToEndAsync(cancellationToken);
            // Standard error is drained too, though its text is discarded, so a tool writing much
            // to it cannot fill the pipe and stall.
            var error = process.StandardError.ReadToEndAsync(cancellationToken);

            try
            {
                if (stdin is not null) await process.StandardInput.WriteAsync(stdin.AsMemory(), cancellationToken).ConfigureAwait(false);
                // Closing input signals end of data; without it a tool reading to EOF, such as
                // secret-tool store, would wait forever.
                process.StandardInput.Close();
            }
            catch (IOException)
            {
                // The tool closed its end without reading everything -- usually because it failed
                // and exited. The exit code below is what the caller reports, so the pipe result
                // changes nothing and must not turn a clean failure into an exception escaping the store.
            }

            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            // Awaited after exit so the reader task completes and any fault in it is observed.
            await error.ConfigureAwait(false);

            return new Outcome(process.ExitCode, await output.ConfigureAwait(false));
        }
        catch (OperationCanceledException)
        {
            // A cancelled run must not leave the tool behind.
            try
            {
                // Kill(true) takes down the whole process tree, not only the direct child.
                process.Kill(true);
            }
            catch (InvalidOperationException)
            {
                // The tool has already exited.
            }

            // The cancellation is rethrown after cleanup, so callers see it rather than a null or
            // partial outcome.
            throw;
        }
    }

    public sealed record Outcome(int ExitCode, string Output)
    {
        // The output may carry a secret, so it is left out of the text form.
        public override string ToString() => $"Outcome {{ ExitCode = {ExitCode} }}";
    }
}
