namespace Graft.Modules.Agents;

/// <summary>
/// The known agent profiles: the system shell and the agent programs Graft knows how to start,
/// plus any registered at run time.
/// </summary>
public static class AgentProfiles
{
    /// <summary>The id of the profile that runs the system shell.</summary>
    public const string ShellId = "shell";

    private static readonly Lock _gate = new();

    private static List<AgentProfile> _all =
    [
        new(ShellId, "Shell", string.Empty),
        new("claude", "Claude Code", "claude", "claude --continue"),
        new("codex", "Codex", "codex", "codex resume --last"),
        new("gemini", "Gemini", "gemini"),
    ];

    /// <summary>Every profile, in registration order.</summary>
    public static IReadOnlyList<AgentProfile> All
    {
        get
        {
            lock (_gate)
            {
                return _all.ToArray();
            }
        }
    }

    /// <summary>
    /// The profile with the id. A session stored with a profile this run does not know still gets
    /// one: its id taken as the program to start.
    /// </summary>
    public static AgentProfile Find(string id)
    {
        ArgumentException.ThrowIfNullOrEmpty(id);
        return All.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.Ordinal)) ?? new AgentProfile(id, id, id);
    }

    /// <summary>The profiles the new-session menu lists: the ones that can start first, the shell last among them.</summary>
    public static IReadOnlyList<AgentProfile> ForMenu()
        => All.OrderBy(p => p.IsAvailable ? 0 : 1).ThenBy(p => p.IsShell ? 1 : 0).ToArray();

    /// <summary>Adds a profile, or replaces the one with the same id.</summary>
    public static void Register(AgentProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        lock (_gate)
        {
            var list = _all.Where(p => !string.Equals(p.Id, profile.Id, StringComparison.Ordinal)).ToList();
            list.Add(profile);
            _all = list;
        }
    }
}
