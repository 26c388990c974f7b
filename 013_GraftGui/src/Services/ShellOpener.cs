using System.Diagnostics;

namespace Graft.Gui.Services;

/// <summary>Hands a file, folder or web address to the system's own program for it.</summary>
public static class ShellOpener
{
    /// <summary>Opens <paramref name="target"/> (a path or URL); null or empty does nothing.</summary>
    public static void Open(string? target)
    {
        if (string.IsNullOrWhiteSpace(target))
            return;
        if (OperatingSystem.IsWindows())
            Start(new ProcessStartInfo(target) { UseShellExecute = true });
        else
            Start(Command(OperatingSystem.IsMacOS() ? "open" : "xdg-open", target));
    }

    /// <summary>Shows <paramref name="path"/> selected in the file manager (its folder where that is all the platform offers).</summary>
    public static void Reveal(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return;
        if (OperatingSystem.IsWindows())
            Start(Command("explorer.exe", "/select," + path));
        else if (OperatingSystem.IsMacOS())
            Start(Command("open", "-R", path));
        else
            Open(Directory.Exists(path) ? path : Path.GetDirectoryName(path));
    }

    private static ProcessStartInfo Command(string program, params string[] arguments)
    {
        var info = new ProcessStartInfo(program) { UseShellExecute = false };
        foreach (var argument in arguments)
            info.ArgumentList.Add(argument);
        return info;
    }

    private static void Start(ProcessStartInfo info)
    {
        try
        {
            Process.Start(info)?.Dispose();
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or PlatformNotSupportedException)
        {
            // No program for it on this machine: nothing opens.
        }
    }
}
