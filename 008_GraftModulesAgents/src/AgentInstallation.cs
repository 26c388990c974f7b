using System.Collections.Concurrent;

namespace Graft.Modules.Agents;

/// <summary>
/// Which agent programs are installed: a command's first word looked up on the PATH. Answers are
/// kept until <see cref="Refresh"/>, since the menu asks on every draw.
/// </summary>
public static class AgentInstallation
{
    private static readonly ConcurrentDictionary<string, bool> _found = new(StringComparer.Ordinal);

    /// <summary>Forgets what was found, so a program installed since shows up.</summary>
    public static void Refresh() => _found.Clear();

    /// <summary>Whether the program a command line starts is found.</summary>
    public static bool IsInstalled(string command)
    {
        var program = ProgramOf(command);
        return program.Length > 0 && _found.GetOrAdd(program, Locate);
    }

    /// <summary>The first word of a command line, without quotes.</summary>
    public static string ProgramOf(string command)
    {
        var text = command.Trim();
        if (text.Length > 0 && text[0] is '"' or '\'')
        {
            var end = text.IndexOf(text[0], 1);
            return end < 0 ? text[1..] : text[1..end];
        }

        var space = text.IndexOfAny([' ', '\t']);
        return space < 0 ? text : text[..space];
    }

    private static bool Locate(string program)
    {
        if (program.Contains(Path.DirectorySeparatorChar) || program.Contains(Path.AltDirectorySeparatorChar))
        {
            return File.Exists(program);
        }

        string[] extensions = OperatingSystem.IsWindows()
            ? ["", .. (Environment.GetEnvironmentVariable("PATHEXT") ?? ".EXE;.CMD;.BAT").Split(';', StringSplitOptions.RemoveEmptyEntries)]
            : [""];
        var path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        foreach (var folder in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            foreach (var extension in extensions)
            {
                if (File.Exists(Path.Combine(folder, program + extension)))
                {
                    return true;
                }
            }
        }

        return false;
    }
}
