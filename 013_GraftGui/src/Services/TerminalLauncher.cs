/*
 * Opens a terminal window in a folder by trying platform-specific start commands in order until
 * one process starts. Candidates builds them lazily: on Windows one shell chosen by
 * TerminalShellLocator from the git path, on macOS Terminal through open, elsewhere $TERMINAL then
 * common emulators. Open gives each the folder as working directory, logs failures at debug level
 * and stops at the first success.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Graft.Gui.Services;

/// <summary>Opens the system's own terminal window in a folder.</summary>
public sealed partial class TerminalLauncher
{
    private readonly string _gitExecutable;
    private readonly ILogger<TerminalLauncher> _logger;

    /// <param name="gitExecutable">The git in use; on Windows its Git Bash is preferred.</param>
    public TerminalLauncher(string gitExecutable, ILogger<TerminalLauncher> logger)
    {
        _gitExecutable = gitExecutable;
        _logger = logger;
    }

    /// <summary>Opens a terminal in <paramref name="directory"/>; false when none could be started.</summary>
    public bool Open(string directory)
    {
        foreach (var info in Candidates(directory))
        {
            // Set on every candidate, so the Linux emulators, which get no folder argument, still
            // open there.
            info.WorkingDirectory = directory;
            info.UseShellExecute = false;
            try
            {
                // Disposing releases only the process handle; the terminal keeps running.
                using var process = Process.Start(info);
                if (process is not null)
                    return true;
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                // A failed candidate is logged and the loop moves on; because Candidates is lazy,
                // later ones are built only when needed.
                LogCandidateFailed(_logger, info.FileName, ex.Message);
            }
        }
        // Reached when every candidate threw or Process.Start returned null.
        return false;
    }

    private IEnumerable<ProcessStartInfo> Candidates(string directory)
    {
        if (OperatingSystem.IsWindows())
        {
            var shell = TerminalShellLocator.Locate(_gitExecutable);
            var info = new ProcessStartInfo(shell.Executable) { CreateNoWindow = false };
            foreach (var argument in shell.Arguments)
                info.ArgumentList.Add(argument);
            yield return info;
            // Windows has no fallback candidate.
            yield break;
        }
        if (OperatingSystem.IsMacOS())
        {
            var mac = new ProcessStartInfo("open");
            mac.ArgumentList.Add("-a");
            mac.ArgumentList.Add("Terminal");
            mac.ArgumentList.Add(directory);
            yield return mac;
            yield break;
        }
        // An unset or blank $TERMINAL is skipped by the check below.
        foreach (var program in new[] { Environment.GetEnvironmentVariable("TERMINAL"), "x-terminal-emulator", "gnome-terminal", "konsole", "xfce4-terminal", "xterm" })
        {
            if (!string.IsNullOrWhiteSpace(program))
                yield return new ProcessStartInfo(program);
        }
    }

    [LoggerMessage(EventId = 8801, EventName = "Gui.TerminalCandidateFailed", Level = LogLevel.Debug, Message = "Terminal {Program} did not start: {Reason}")]
    private static partial void LogCandidateFailed(ILogger logger, string program, string reason);
}
