using System.Text;

namespace Graft.Modules.Agents.Tasks;

/// <summary>
/// Formal format of a task file (<c>tasks/&lt;slug&gt;/TASK.md</c>) of the multi-agent scheme:
/// <code>
/// ---
/// status: in progress
/// assignee: claude-1
/// branch: claude/login-fix
/// pr: #42
/// ---
/// # Login fix in the dashboard
///
/// Errors arrive with HTTP 200.
/// </code>
/// The header is a flat <c>key: value</c> set; the body is the markdown of the task itself.
/// A task without a header is also valid — the status is then derived from the distribution of folders.
/// </summary>
public static class AgentTaskFile
{
    private const string Fence = "---";

    /// <summary>The canonical <c>status</c> value for each status.</summary>
    public static string StatusText(AgentTaskStatus status) =>
        _statuses.First(s => s.status == status).text;

    /// <summary>
    /// Parses an arbitrary status value into a canonical one; unknown values are
    /// <see cref="AgentTaskStatus.Waiting"/> (the free-task default).
    /// </summary>
    public static AgentTaskStatus ParseStatus(string? value)
    {
        // Strips whitespace and one layer of quotes or guillemets, so «в работе» and "wip" parse
        // like bare values.
        string v = value?.Trim().Trim('"', '\'', '«', '»').Trim() ?? string.Empty;
        foreach ((AgentTaskStatus status, string text, string[] aliases) in _statuses)
        {
            // Prefix match, not equality, so "review pending" maps to NeedsReview and "done" also
            // counts as NeedsReview; an empty value matches nothing and falls to Waiting.
            if (v.StartsWith(text, StringComparison.OrdinalIgnoreCase)
                || aliases.Any(a => v.StartsWith(a, StringComparison.OrdinalIgnoreCase)))
                return status;
        }
        return AgentTaskStatus.Waiting;
    }

    /// <summary>Parses the contents of a <c>TASK.md</c> file.</summary>
    public static AgentTask Parse(string text, string folderPath, bool hasReport)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentException.ThrowIfNullOrEmpty(folderPath);

        var (header, body) = Split(text);
        // Trims a trailing separator first so "tasks/login-fix/" gives slug "login-fix" rather
        // than an empty name.
        string slug = Path.GetFileName(Path.TrimEndingDirectorySeparator(folderPath));
        // Only a level-one heading counts; "## Notes" is skipped because the prefix must be "# "
        // after trimming.
        string? title = body.Split('\n').Select(l => l.Trim())
            .FirstOrDefault(l => l.StartsWith("# ", StringComparison.Ordinal))?[2..].Trim();
        return new AgentTask(
            slug,
            string.IsNullOrEmpty(title) ? slug : title,
            ParseStatus(HeaderValue("status")),
            HeaderValue("assignee"),
            HeaderValue("branch"),
            HeaderValue("pr"),
            body,
            folderPath,
            hasReport);

        // The first matching line wins; an empty value is reported as null, the same as a missing
        // key.
        string? HeaderValue(string key) => header.Select(SplitLine).FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase)).Value is { Length: > 0 } v ? v : null;
    }

    /// <summary>
    /// Contents of a new free task without an assignee — what a human creates on the
    /// «Free tasks» backlog: title plus description. Defaults status to
    /// <see cref="AgentTaskStatus.Waiting"/>.
    /// </summary>
    public static string Create(string title, string description)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        var body = new StringBuilder().Append("# ").Append(title.Trim()).Append('\n');
        if (!string.IsNullOrWhiteSpace(description))
            body.Append('\n').Append(description.Trim().ReplaceLineEndings("\n")).Append('\n');
        // Passes no kept lines, so a new file's header holds only "status: ожидает исполнителя".
        return WithHeader(string.Empty, AgentTaskStatus.Waiting, null, null, null, body.ToString());
    }

    /// <summary>
    /// Rewrites <c>TASK.md</c> contents, updating the header fields
    /// (<c>status</c>, <c>assignee</c>, <c>branch</c>, <c>pr</c>).
    /// <paramref name="assignee"/>, <paramref name="branch"/> and <paramref name="pullRequest"/>
    /// equal to <c>null</c> (or empty) remove the field; other header fields
    /// from the original file are preserved. The body does not change.
    /// </summary>
    public static string Update(string text, AgentTaskStatus status, string? assignee, string? branch,
        string? pullRequest)
    {
        ArgumentNullException.ThrowIfNull(text);
        var (lines, body) = Split(text);
        string kept = string.Join('\n',
            lines.Where(l => SplitLine(l).Key is not ("status" or "assignee" or "branch" or "pr")));
        return WithHeader(kept, status, assignee, branch, pullRequest, body);
    }

    /// <summary>
    /// Rewrites <c>TASK.md</c> contents by replacing the header with <c>status</c> and the
    /// provided header fields, and the body content with the given title and description.
    /// Other header fields from the original file are preserved.
    /// </summary>
    public static string WithBody(string text, string title, string description, AgentTaskStatus status,
        string? assignee, string? branch, string? pullRequest)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        ArgumentNullException.ThrowIfNull(description);
        var (lines, _) = Split(text);
        string kept = string.Join('\n',
            lines.Where(l => SplitLine(l).Key is not ("status" or "assignee" or "branch" or "pr")));
        var body = new StringBuilder().Append("# ").Append(title.Trim()).Append('\n');
        if (!string.IsNullOrWhiteSpace(description))
            body.Append('\n').Append(description.Trim().ReplaceLineEndings("\n")).Append('\n');
        return WithHeader(kept, status, assignee, branch, pullRequest, body.ToString());
    }

    /// <summary>
    /// The task's description — the body as is, with the title line (the first one starting
    /// with <c>#</c>) removed.
    /// </summary>
    public static string Description(string body)
    {
        ArgumentNullException.ThrowIfNull(body);
        var lines = body.ReplaceLineEndings("\n").Split('\n').ToList();
        // Uses the same "# " rule as Parse but removes only the first heading; later headings stay
        // in the description.
        int titleLine = lines.FindIndex(l => l.TrimStart().StartsWith("# ", StringComparison.Ordinal));
        if (titleLine >= 0) lines.RemoveAt(titleLine);
        // Trims only newlines and spaces, so tabs or indentation inside the text survive.
        return string.Join('\n', lines).Trim('\n', ' ');
    }

    private static string WithHeader(string keptLines, AgentTaskStatus status, string? assignee,
        string? branch, string? pullRequest, string body)
    {
        var text = new StringBuilder()
            .Append(Fence).Append('\n')
            .Append("status: ").Append(StatusText(status)).Append('\n');
        AppendField("assignee", assignee);
        AppendField("branch", branch);
        AppendField("pr", pullRequest);
        // Kept lines go after the four managed fields, so rewritten files always start with
        // status.
        if (keptLines.Length > 0) text.Append(keptLines).Append('\n');
        return text.Append(Fence).Append('\n').Append(body).ToString();

        void AppendField(string key, string? value)
        {
            // Whitespace-only values are treated as absent, which is how Update removes a field.
            if (!string.IsNullOrWhiteSpace(value))
                text.Append(key).Append(": ").Append(value.Trim()).Append('\n');
        }
    }

    /// <summary>Splits into the header lines and the body; without a closed header, body = whole text.</summary>
    private static (IReadOnlyList<string> header, string body) Split(string text)
    {
        string normalized = text.ReplaceLineEndings("\n");
        string[] lines = normalized.Split('\n');
        if (lines.Length == 0 || lines[0].Trim() != Fence)
            return ([], normalized);

        // The search starts at index 1 so the opening fence is not taken as its own closing fence;
        // an unclosed header makes the whole text body.
        int end = Array.FindIndex(lines, 1, l => l.Trim() == Fence);
        if (end < 0)
            return ([], normalized);

        // Blank header lines are dropped here, so a rebuilt header never keeps empty lines between
        // fields.
        return (lines[1..end].Where(l => l.Trim().Length > 0).ToList(),
                string.Join('\n', lines[(end + 1)..]));
    }

    private static (string Key, string Value) SplitLine(string line)
    {
        int colon = line.IndexOf(':', StringComparison.Ordinal);
        // A line without a colon gets the whole trimmed line as its key and an empty value.
        return colon < 0
            ? (line.Trim().ToLowerInvariant(), string.Empty)
            : (line[..colon].Trim().ToLowerInvariant(), line[(colon + 1)..].Trim());
    }

    /// <summary>
    /// Order matters: ParseStatus returns the first entry whose canonical text or alias is a prefix
    /// of the value, so "in progress" must stay ahead of any shorter alias that shares its start.
    /// Each canonical text is written by StatusText and must parse back to its own status.
    /// </summary>
    private static readonly (AgentTaskStatus status, string text, string[] aliases)[] _statuses =
    [
        (AgentTaskStatus.Waiting,     "ожидает исполнителя",
            ["ожидает", "waiting", "todo", "open"]),
        (AgentTaskStatus.InProgress,  "в работе",
            ["in progress", "in-progress", "doing", "wip"]),
        (AgentTaskStatus.Question,    "вопрос", ["question", "blocked"]),
        (AgentTaskStatus.NeedsReview, "требует проверки",
            ["на проверке", "needs review", "review", "done"]),
    ];
}
