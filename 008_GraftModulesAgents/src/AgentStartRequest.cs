namespace Graft.Modules.Agents;

/// <summary>
/// How a session is started: as a resumption of the conversation in its work tree, or fresh,
/// optionally with a first prompt.
/// </summary>
/// <param name="Resume">Whether the session resumes the conversation in its work tree.</param>
/// <param name="Prompt">The first prompt for a fresh session, if any.</param>
public sealed record AgentStartRequest(bool Resume = false, string? Prompt = null);
