namespace Graft.Modules.Agents.Tasks;

/// <summary>
/// Settings for assigning tasks to agent sessions automatically: the agent profile to use and how
/// many sessions may run at once (<see cref="MaxSessions"/>). <see cref="Off"/> turns it off.
/// </summary>
public sealed record AgentAutoAssign(string? ProfileId, int MaxSessions = 2)
{
    /// <summary>
    /// Most sessions that may run at once. Each one has its own worktree and, for a CLI agent,
    /// its own process - resources far from free.
    /// </summary>
    public const int MaxSessionsLimit = 8;

    /// <summary>No agent: tasks are not assigned automatically.</summary>
    public static AgentAutoAssign Off { get; } = new((string?)null);

    /// <summary>Whether an agent profile is chosen.</summary>
    public bool IsOn => ProfileId is not null;
}
