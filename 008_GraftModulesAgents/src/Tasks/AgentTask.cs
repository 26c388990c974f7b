namespace Graft.Modules.Agents.Tasks;

// A task is a folder: task.md (frontmatter + description), report.md from the Agent, anything else
// the hand-in mission leaves there. Folder names are id-safe and stay stable while the title changes.
public sealed record AgentTask(string Id, string Title, AgentTaskStatus Status,
    string Assignee, string Branch, string PullRequest, string Body,
    string FolderPath, bool HasReport)
{
    /// <summary>
    /// These names are fixed: the board's reader, Answer and the backlog links all build paths from
    /// them, so a rename leaves existing task folders unread.
    /// </summary>
    public const string TaskFileName = "task.md";
    public const string ReportFileName = "report.md";

    // Full paths, because generated prompts hand them to Agents, whose working directory is the
    // task's branch, not Graft's.
    public string TaskFilePath => Path.Combine(FolderPath, TaskFileName);

    /// <summary>
    /// HasReport is taken when the folder is read, so it can be stale once report.md is written or
    /// removed afterwards.
    /// </summary>
    public string ReportFilePath => Path.Combine(FolderPath, ReportFileName);
}
