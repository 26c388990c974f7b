namespace Graft.Modules.Agents.Tasks;

/// <summary>
/// Where a task stands, in the order the board shows its columns: free for an agent to take, being
/// worked on, stopped on a question, handed in for review.
/// </summary>
public enum AgentTaskStatus
{
    Waiting,
    InProgress,
    Question,
    NeedsReview,
}
