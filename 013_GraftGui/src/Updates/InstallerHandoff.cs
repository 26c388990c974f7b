using System.Diagnostics;
using System.Text.Json;
using Graft.Application.Settings;
using Microsoft.Extensions.Logging;

namespace Graft.Gui.Updates;

/// <summary>Startup-side handoff from the installer: its choices file, and cleanup of what an older installer left behind (shortcuts, the PATH entry, a write-protected install folder). Everything is best effort — choices that cannot be read are dropped.</summary>
public static partial class InstallerHandoff
{
    /// <summary>The installer's choices: enabled and disabled modules and an optional first-launch language.</summary>
    public const string ChoicesFile = "installer-choices.json";

    /// <summary>Full paths of the shortcuts an older installer created, one per line.</summary>
    public const string ShortcutsFile = "shortcuts.txt";

    public static void ApplyChoices(UserSettingsStore store, string? dataDirectory, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(logger);

        var path = Path.Combine(dataDirectory ?? UserSettingsStore.DefaultDirectory, ChoicesFile);
        if (!File.Exists(path))
        {
            return;
        }

        try
        {
            // The file is read whole; a syntax error lands in the JsonException handler below and
            // the file is dropped.
            using var root = JsonDocument.Parse(File.ReadAllText(path));
            var on = new List<string>();
            var off = new List<string>();
            if (root.RootElement.TryGetProperty("modules", out var modules)
                && modules.ValueKind == JsonValueKind.Object)
            {
                foreach (var module in modules.EnumerateObject())
                {
                    (module.Value.ValueKind == JsonValueKind.True ? on : off).Add(module.Name);
                }
            }

            var language = root.RootElement.TryGetProperty("language", out var lang)
                && lang.ValueKind == JsonValueKind.String ? lang.GetString() : null;

            // The installer's module choices override saved ones; its language only fills an unset one.
            store.Update(s => s with
            {
                DisabledModules = [.. s.DisabledModules.Except(on, StringComparer.Ordinal).Union(off, StringComparer.Ordinal)],
                Language = string.IsNullOrEmpty(s.Language) && !string.IsNullOrEmpty(language) ? language : s.Language,
            });
            LogChoicesApplied(logger, on, off);
            // Deleted after a successful apply so the choices are taken only once.
            File.Delete(path);
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            LogChoicesBroken(logger, exception.Message);
            // An unreadable file is removed as well, so the same warning does not come back at
            // every start.
            TryDelete(path);
        }
    }

    /// <summary>Deletes the shortcuts listed in the install root's shortcuts file, and their Start Menu folder once it is empty.</summary>
    public static void RemoveShortcuts(string installRoot)
    {
        var list = Path.Combine(installRoot, ShortcutsFile);
        if (!File.Exists(list))
        {
            return;
        }

        foreach (var line in File.ReadAllLines(list))
        {
            var path = line.Trim();
            // Only fully qualified .lnk paths are deleted, so blank or relative lines in the list
            // are skipped.
            if (path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)
                && Path.IsPathFullyQualified(path))
            {
                TryDelete(path);
                TryDeleteEmptyFolder(Path.GetDirectoryName(path));
            }
        }
    }

    /// <summary>Clears the install root's <c>current</c> folder from the user PATH — a no-op off Windows or when the entry is absent.</summary>
    public static void RemoveFromPath(string installRoot)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        var path = Environment.GetEnvironmentVariable("Path", EnvironmentVariableTarget.User);
        var cleaned = WithoutFolder(path, Path.Combine(installRoot, "current"));
        if (cleaned != path)
        {
            Environment.SetEnvironmentVariable("Path", cleaned, EnvironmentVariableTarget.User);
        }
    }

    /// <summary>A PATH string without the folder's entry (trailing backslash laxity included) — the rest is untouched, order and the user's own entries alike.</summary>
    public static string? WithoutFolder(string? path, string folder)
    {
        if (string.IsNullOrEmpty(path))
        {
            return path;
        }

        // Both sides lose trailing slashes, so C:\x\current\ matches C:\x\current; case is ignored
        // as on Windows.
        var target = folder.TrimEnd('\\', '/');
        var kept = path.Split(';').Where(entry =>
            !string.Equals(entry.Trim().TrimEnd('\\', '/'), target, StringComparison.OrdinalIgnoreCase));
        // Empty entries such as from ";;" stay, so only the matching entries change.
        return string.Join(';', kept);
    }

    /// <summary>When the install root is not writable, hands its removal to a hidden, elevated PowerShell that keeps retrying for up to two minutes while files are still locked.</summary>
    public static void RemoveProtectedFolder(string installRoot)
    {
        if (CanWrite(installRoot))
        {
            return;
        }

        // Single quotes are doubled because the path sits inside a single-quoted PowerShell
        // string.
        var quoted = installRoot.Replace("'", "''", StringComparison.Ordinal);
        // Up to 120 one-second attempts while the folder still exists, as the running app may
        // still hold files open.
        var command = $"$r='{quoted}'; for ($i = 0; $i -lt 120 -and (Test-Path -LiteralPath $r); $i++)"
            + " { Remove-Item -LiteralPath $r -Recurse -Force -ErrorAction SilentlyContinue; Start-Sleep 1 }";

        try
        {
            using var process = Process.Start(new ProcessStartInfo("powershell.exe")
            {
                ArgumentList = { "-NoProfile", "-NonInteractive", "-WindowStyle", "Hidden", "-Command", command },
                UseShellExecute = true, // runas needs the shell
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            });
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // UAC declined — the leftovers stay.
        }
    }

    /// <summary>Whether the current user can create files in a folder. The probe file is deleted as soon as its handle closes.</summary>
    public static bool CanWrite(string folder)
    {
        try
        {
            // The process id in the name keeps two running instances from probing with the same
            // file.
            using var probe = File.Create(Path.Combine(folder, $".graft-write-test-{Environment.ProcessId}"), 1, FileOptions.DeleteOnClose);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>The running install root — the parent of the application's base folder.</summary>
    public static string InstallRoot => Path.GetDirectoryName(
        Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory))!;

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>Deletes the <c>Graft\</c> shortcut folder only once it is empty.</summary>
    private static void TryDeleteEmptyFolder(string? folder)
    {
        try
        {
            // Only a folder named exactly Graft is removed, so other Start Menu folders listed
            // beside a shortcut stay.
            if (folder is not null && Path.GetFileName(folder) == "Graft"
                && !Directory.EnumerateFileSystemEntries(folder).Any())
            {
                Directory.Delete(folder);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    [LoggerMessage(EventId = 8720, EventName = "Gui.InstallerChoices", Level = LogLevel.Information, Message = "Installer choices taken: modules on {On}, off {Off}")]
    private static partial void LogChoicesApplied(ILogger logger, IReadOnlyList<string> on, IReadOnlyList<string> off);

    [LoggerMessage(EventId = 8721, EventName = "Gui.InstallerChoicesBroken", Level = LogLevel.Warning, Message = "Installer choices could not be read and were dropped: {Reason}")]
    private static partial void LogChoicesBroken(ILogger logger, string reason);
}
