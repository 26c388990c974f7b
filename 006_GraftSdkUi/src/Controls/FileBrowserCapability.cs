using System.Diagnostics;
using System.Globalization;
using Avalonia.Controls;

namespace Graft.Sdk.Ui.Controls;

/// <summary>
/// The desktop's own folder chooser, where the desktop has one that runs as a program
/// (<c>zenity</c> on GNOME-like desktops, <c>kdialog</c> on KDE). Views try it before the
/// toolkit's picker, which on Linux needs a portal that many desktops lack.
/// </summary>
public static class FileBrowserCapability
{
    private static readonly Lazy<string?> _program = new(Locate);

    /// <summary>Whether a folder chooser program is found on this machine.</summary>
    public static bool IsAvailable => _program.Value is not null;

    /// <summary>
    /// Asks for a folder, over <paramref name="owner"/>'s window where the chooser can attach to it.
    /// Null when it is cancelled or no chooser is found.
    /// </summary>
    public static async Task<string?> BrowseFolderAsync(TopLevel? owner)
    {
        if (_program.Value is not { } program)
        {
            return null;
        }

        var start = new ProcessStartInfo(program)
        {
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        var window = owner?.TryGetPlatformHandle()?.Handle.ToInt64().ToString(CultureInfo.InvariantCulture);
        if (Path.GetFileName(program) == "kdialog")
        {
            if (window is not null)
            {
                start.ArgumentList.Add("--attach");
                start.ArgumentList.Add(window);
            }

            start.ArgumentList.Add("--getexistingdirectory");
        }
        else
        {
            start.ArgumentList.Add("--file-selection");
            start.ArgumentList.Add("--directory");
            if (window is not null)
            {
                start.ArgumentList.Add("--attach=" + window);
            }
        }

        try
        {
            using var process = Process.Start(start);
            if (process is null)
            {
                return null;
            }

            var output = await process.StandardOutput.ReadToEndAsync().ConfigureAwait(false);
            await process.WaitForExitAsync().ConfigureAwait(false);
            // A non-zero exit is the chooser's cancel.
            var path = output.Trim();
            return process.ExitCode == 0 && path.Length > 0 ? path : null;
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return null;
        }
    }

    private static string? Locate()
    {
        if (!OperatingSystem.IsLinux() && !OperatingSystem.IsFreeBSD())
        {
            return null;
        }

        var folders = (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
        // KDE's own chooser is preferred on KDE, zenity everywhere else.
        string[] programs = string.Equals(Environment.GetEnvironmentVariable("XDG_CURRENT_DESKTOP"), "KDE", StringComparison.OrdinalIgnoreCase)
            ? ["kdialog", "zenity"]
            : ["zenity", "kdialog"];
        return programs.SelectMany(p => folders.Select(f => Path.Combine(f, p))).FirstOrDefault(File.Exists);
    }
}
