using System.Diagnostics;

namespace Graft.Modules.Agents;

/// <summary>
/// The processes that keep a session's work tree in use: those whose working folder is inside it,
/// which the removal can end with the user's leave. Read from <c>/proc</c> on Linux; elsewhere no
/// process is found.
/// </summary>
public static class AgentFolderHolders
{
    /// <summary>One process keeping the folder: its program name and process id.</summary>
    public sealed record Holder(string Name, int Id);

    /// <summary>The processes, other than this one, whose working folder is the folder or inside it.</summary>
    public static IReadOnlyList<Holder> Find(string folder)
    {
        ArgumentException.ThrowIfNullOrEmpty(folder);
        if (!OperatingSystem.IsLinux() || !Directory.Exists("/proc"))
        {
            return [];
        }

        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        var own = Environment.ProcessId;
        List<Holder> holders = [];
        foreach (var entry in Directory.EnumerateDirectories("/proc"))
        {
            if (!int.TryParse(Path.GetFileName(entry), out var id) || id == own)
            {
                continue;
            }

            try
            {
                // A process that ends meanwhile, or one of another user, cannot be read: skipped.
                var cwd = new DirectoryInfo(Path.Combine(entry, "cwd")).LinkTarget;
                if (cwd is not null && IsInside(cwd, root))
                {
                    var name = File.ReadAllText(Path.Combine(entry, "comm")).Trim();
                    holders.Add(new Holder(name.Length > 0 ? name : id.ToString(System.Globalization.CultureInfo.InvariantCulture), id));
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }

        return holders;
    }

    /// <summary>Ends the processes with their children; one already gone or not ours is passed over.</summary>
    public static void End(IReadOnlyList<Holder> holders)
    {
        ArgumentNullException.ThrowIfNull(holders);
        foreach (var holder in holders)
        {
            try
            {
                using var process = Process.GetProcessById(holder.Id);
                process.Kill(entireProcessTree: true);
                process.WaitForExit(2000);
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
            {
            }
        }
    }

    private static bool IsInside(string path, string root)
    {
        var full = Path.TrimEndingDirectorySeparator(path);
        return string.Equals(full, root, StringComparison.Ordinal)
            || full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal);
    }
}
