namespace Graft.Gui.Services;

/// <summary>Finds the shell for the terminal panel.</summary>
public static class TerminalShellLocator
{
    /// <summary>
    /// On Windows, the bash that ships with the git at <paramref name="gitPath"/> when there is
    /// one, else PowerShell; elsewhere the user's <c>$SHELL</c>, else <c>/bin/sh</c>.
    /// </summary>
    public static TerminalShell Locate(string? gitPath)
    {
        if (OperatingSystem.IsWindows())
        {
            if (GitBash(gitPath) is { } bash)
                return new TerminalShell(bash, ["--login", "-i"]);
            return new TerminalShell("powershell.exe", ["-NoLogo"]);
        }
        var shell = Environment.GetEnvironmentVariable("SHELL");
        if (string.IsNullOrWhiteSpace(shell) || !File.Exists(shell))
            shell = "/bin/sh";
        return new TerminalShell(shell, ["-i"]);
    }

    /// <summary>Git for Windows keeps bash.exe in <c>bin</c> beside <c>cmd</c>, where git.exe is.</summary>
    private static string? GitBash(string? gitPath)
    {
        if (string.IsNullOrEmpty(gitPath) || Path.GetDirectoryName(Path.GetFullPath(gitPath)) is not { } folder)
            return null;
        foreach (var candidate in new[] { Path.Combine(folder, "bash.exe"), Path.Combine(folder, "..", "bin", "bash.exe") })
        {
            if (File.Exists(candidate))
                return Path.GetFullPath(candidate);
        }
        return null;
    }
}
