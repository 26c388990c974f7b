using Graft.Core.Text;

namespace Graft.Modules.Agents;

/// <summary>
/// A kind of agent: the command line that starts it in a session's work tree, typed into the
/// system shell, and the one that continues its last conversation there, if it has one. An empty
/// command is the shell itself.
/// </summary>
/// <param name="Id">Stable id: the sessions' names and branches start with it.</param>
/// <param name="Name">What the agent is called.</param>
/// <param name="Command">The command line that starts the agent; empty for the plain shell.</param>
/// <param name="ResumeCommand">The command line that continues the last conversation, or null.</param>
public sealed record AgentProfile(string Id, string Name, string Command, string? ResumeCommand = null)
{
    /// <summary>Tile colours, picked by the id so a profile keeps its colour.</summary>
    private static readonly string[] _colors = ["#5B8DEF", "#E0823D", "#4CAF7A", "#B36AE2", "#D9534F", "#2BB3B1"];

    /// <summary>Whether the profile is the plain system shell rather than an agent program.</summary>
    public bool IsShell => string.IsNullOrWhiteSpace(Command);

    /// <summary>Whether the program the command starts is found on this machine.</summary>
    public bool IsInstalled => IsShell || AgentInstallation.IsInstalled(Command);

    /// <summary>Whether a session can be started with the profile now.</summary>
    public bool IsAvailable => IsInstalled;

    /// <summary>The menu entry's tip: the command it runs, or that its program is missing.</summary>
    public string Tooltip => IsInstalled
        ? Texts.Format("Agents.ProfileTip", IsShell ? Name : Command)
        : Texts.Format("Agents.NotInstalled", AgentInstallation.ProgramOf(Command));

    /// <summary>The tile colour as a hex string.</summary>
    public string Color => _colors[(int)((uint)StableHash(Id) % (uint)_colors.Length)];

    /// <summary><c>shell</c> for the system shell, <c>agent</c> for an agent program; styles key on it.</summary>
    public string Kind => IsShell ? "shell" : "agent";

    /// <summary>The name as lists show it.</summary>
    public string DisplayName => Name;

    public override string ToString() => Name;

    // string.GetHashCode changes per process, and the colour should not.
    private static int StableHash(string text)
    {
        var hash = 17;
        foreach (var c in text)
        {
            hash = unchecked((hash * 31) + c);
        }

        return hash;
    }
}
