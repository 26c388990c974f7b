namespace Graft.Modules.Agents;

/// <summary>An open agent session: the folder the agent is started in.</summary>
public sealed record AgentSession(string Id, string Name, string ProfileId, string RepositoryPath,
    string WorktreePath, string Branch, DateTimeOffset Created);
