using System.Globalization;
using System.Text;

namespace Graft.Modules.Agents.Tasks;

// The task folder is a folder, full stop. The editor, the Sandboxes page and any Agent can open that
// very folder, see every task in it, create new ones by dropping an id-safe folder in, and follow
// along in a plain file manager. Each mutation rewrites backlog.md from the folders, so the standing
// view agrees with what's there after the next change.
public sealed class AgentTaskBoard
{
    public const string InstructionsFileName = "instructions.md";
    public const string BacklogFileName = "backlog.md";

    private const int MaxIdLength = 48;

    public AgentTaskBoard(string folder)
    {
        ArgumentException.ThrowIfNullOrEmpty(folder);
        Folder = Path.GetFullPath(folder);
    }

    public string Folder { get; }

    public string InstructionsPath => Path.Combine(Folder, InstructionsFileName);

    // Every task, ordered by id. An empty list means "no tasks yet", never an error.
    public IReadOnlyList<AgentTask> List()
    {
        if (!Directory.Exists(Folder)) return [];
        List<AgentTask> tasks = [];
        foreach (var directory in Directory.EnumerateDirectories(Folder).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
        {
            var task = Read(directory);
            if (task is not null) tasks.Add(task);
        }
        return tasks;
    }

    // Folder names are the ids; a folder without a readable task.md is not a task, it's something
    // the user keeps here.
    public AgentTask? Find(string id)
    {
        ArgumentException.ThrowIfNullOrEmpty(id);
        return IsId(id) ? Read(Path.Combine(Folder, id)) : null;
    }

    public AgentTask Create(string title, string description)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        ArgumentNullException.ThrowIfNull(description);
        Directory.CreateDirectory(Folder);
        var id = FreeId(Slug(title));
        var folder = Path.Combine(Folder, id);
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, AgentTask.TaskFileName), AgentTaskFile.Create(title, description));
        WriteBacklog();
        return Read(folder)!;
    }

    public AgentTask? SetState(string id, AgentTaskStatus status, string? assignee, string? branch, string? pullRequest)
    {
        ArgumentException.ThrowIfNullOrEmpty(id);
        var folder = Path.Combine(Folder, id);
        var file = Path.Combine(folder, AgentTask.TaskFileName);
        if (!IsId(id) || !File.Exists(file)) return null;
        File.WriteAllText(file, AgentTaskFile.Update(File.ReadAllText(file), status, assignee, branch, pullRequest));
        WriteBacklog();
        return Read(folder);
    }

    // The editor writes title, description and state in one go, so a window that was open while an
    // Agent kept working can't save half an edit.
    public AgentTask? Save(string id, string title, string description,
        AgentTaskStatus status, string? assignee, string? branch, string? pullRequest)
    {
        ArgumentException.ThrowIfNullOrEmpty(id);
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        ArgumentNullException.ThrowIfNull(description);
        var folder = Path.Combine(Folder, id);
        var file = Path.Combine(folder, AgentTask.TaskFileName);
        if (!IsId(id) || !File.Exists(file)) return null;
        File.WriteAllText(file, AgentTaskFile.WithBody(File.ReadAllText(file), title, description, status, assignee, branch, pullRequest));
        WriteBacklog();
        return Read(folder);
    }

    // The Agent's latest dialogue. A missing report is nothing to show, not an error.
    public string ReadReport(string id)
    {
        ArgumentException.ThrowIfNullOrEmpty(id);
        var file = Path.Combine(Folder, id, AgentTask.ReportFileName);
        try { return IsId(id) && File.Exists(file) ? File.ReadAllText(file) : string.Empty; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return string.Empty; }
    }

    // Appends what a human asked or said, under a heading, and puts the task back to work for the
    // Agent that's waiting on it.
    public AgentTask? Answer(string id, string heading, string answer)
    {
        ArgumentException.ThrowIfNullOrEmpty(id);
        ArgumentException.ThrowIfNullOrWhiteSpace(heading);
        ArgumentException.ThrowIfNullOrWhiteSpace(answer);
        var task = Find(id);
        if (task is null) return null;
        var report = ReadReport(id);
        var separator = report.Length == 0 ? string.Empty : report.EndsWith('\n') ? "\n" : "\n\n";
        File.WriteAllText(task.ReportFilePath, report + separator + "## " + heading.Trim() + "\n\n" + answer.Trim() + "\n");
        return SetState(id, AgentTaskStatus.InProgress, task.Assignee, task.Branch, task.PullRequest);
    }

    public bool Delete(string id)
    {
        ArgumentException.ThrowIfNullOrEmpty(id);
        var folder = Path.Combine(Folder, id);
        if (!IsId(id) || !Directory.Exists(folder)) return false;
        Directory.Delete(folder, recursive: true);
        WriteBacklog();
        return true;
    }

    // backlog.md: the standing view itself. Edits land overwritten, by design: the folders are the
    // source of truth, the backlog is a generated mirror.
    public void WriteBacklog()
    {
        var document = new StringBuilder()
            .Append("# Backlog\n\n")
            .Append("Generated by Graft from the task folders: do not edit, change the header of a task's `task.md` instead.\n")
            .Append(CultureInfo.InvariantCulture, $"Rules for executors: [{InstructionsFileName}]({InstructionsFileName}).\n\n")
            .Append("| Task | Status | Assignee | Branch | PR |\n")
            .Append("|------|--------|----------|--------|----|\n");
        foreach (var task in List())
        {
            document.Append(CultureInfo.InvariantCulture,
                $"| [{Cell(task.Title)}]({task.Id}/{AgentTask.TaskFileName}) | {AgentTaskFile.StatusText(task.Status)} | {Cell(task.Assignee)} | {Cell(task.Branch)} | {Cell(task.PullRequest)} |\n");
        }
        Directory.CreateDirectory(Folder);
        File.WriteAllText(Path.Combine(Folder, BacklogFileName), document.ToString());
    }

    // A task that can't be read must not break the whole board, it is just left out.
    private static AgentTask? Read(string folder)
    {
        var file = Path.Combine(folder, AgentTask.TaskFileName);
        try
        {
            return File.Exists(file)
                ? AgentTaskFile.Parse(File.ReadAllText(file), folder, File.Exists(Path.Combine(folder, AgentTask.ReportFileName)))
                : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return null; }
    }

    private static string Cell(string? text)
        => (text ?? string.Empty).Replace("|", @"\|", StringComparison.Ordinal).ReplaceLineEndings(" ");

    private static bool IsId(string id)
    {
        if (id.Length is 0 or > 128) return false;
        if (!id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_')) return false;
        return id.Trim('.').Length > 0;    // "." is not a folder you can name, ".." none at all.
    }

    private static string Slug(string title)
    {
        var slug = new StringBuilder();
        foreach (var c in title.Trim().ToLowerInvariant())
        {
            if (char.IsAsciiLetterOrDigit(c)) slug.Append(c);
            else if (slug.Length > 0 && slug[^1] is not '-') slug.Append('-');
            if (slug.Length >= MaxIdLength) break;
        }
        var result = slug.ToString().Trim('-');
        return result.Length == 0 ? "task" : result;
    }

    private string FreeId(string slug)
    {
        if (!Directory.Exists(Path.Combine(Folder, slug)) && slug != "task") return slug;
        for (var number = slug == "task" ? 1 : 2; ; number++)
        {
            var candidate = $"{slug}-{number}";
            if (!Directory.Exists(Path.Combine(Folder, candidate))) return candidate;
        }
    }
}
