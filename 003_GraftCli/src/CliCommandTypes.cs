/*
 * Holds the shared types of the command-line layer: a request record with a write command's
 * options, the command kinds, and numeric exit codes beside string error codes. WriteTextFormatter
 * turns commit, branch, switch and sync outcomes into single lines on a given writer, looking each
 * line up by key in Core.Text.Texts. Its helpers shorten object ids and cut messages to their
 * subject line before formatting.
 */
using Graft.Application.Reports;

namespace Graft.Cli;

/// <summary>
/// Only Command is required; each init property stays null or false when a command does not set it.
/// </summary>
internal sealed record WriteCommandRequest(string Command)
{
    public string? Action { get; init; }

    public string? Message { get; init; }

    public bool Amend { get; init; }

    public string? Name { get; init; }

    public string? StartPoint { get; init; }
}

internal static class WriteTextFormatter
{
    /// <summary>
    /// The amended flag only picks the message key; both keys receive the same shortened id and
    /// subject.
    /// </summary>
    public static void WriteCommit(TextWriter output, string oid, string message, bool amended) =>
        output.WriteLine(amended
            ? Core.Text.Texts.Format("Cli.CliRunner.Write.203", Short(oid), Subject(message))
            : Core.Text.Texts.Format("Cli.CliRunner.Write.202", Short(oid), Subject(message)));

    public static void WriteBranch(TextWriter output, string name, string? startPoint) =>
        output.WriteLine(startPoint == null
            ? Core.Text.Texts.Format("Cli.CliRunner.Write.206", name)
            : Core.Text.Texts.Format("Cli.CliRunner.Write.207", name, startPoint));

    public static void WriteSwitch(TextWriter output, string name) =>
        output.WriteLine(Core.Text.Texts.Format("Cli.CliRunner.Write.208", name));

    /// <summary>
    /// Ahead and Behind fall back to 0 when null; fetch has its own fallback key when branch or
    /// upstream is missing, while pull and every other command share one.
    /// </summary>
    public static void WriteSync(TextWriter output, SyncReport report) =>
        output.WriteLine(report.Command switch
        {
            "fetch" => report.Branch == null || report.Upstream == null
                ? Core.Text.Texts.Get("Cli.CliRunner.Write.210")
                : Core.Text.Texts.Format("Cli.CliRunner.Write.209", report.Branch, report.Ahead ?? 0, report.Behind ?? 0, report.Upstream),
            "pull" => report.Branch == null || report.Upstream == null
                ? Core.Text.Texts.Get("Cli.CliRunner.Client.52")
                : Core.Text.Texts.Format("Cli.CliRunner.Write.211", report.Upstream, report.Branch),
            _ => report.Branch == null || report.Upstream == null
                ? Core.Text.Texts.Get("Cli.CliRunner.Client.52")
                : Core.Text.Texts.Format("Cli.CliRunner.Write.212", report.Branch, report.Upstream)
        });

    /// <summary>
    /// A 40-character id becomes its first 7 characters; ids of 7 or fewer are returned unchanged.
    /// </summary>
    private static string Short(string oid) =>
        oid.Length <= 7 ? oid : oid[..7];

    /// <summary>
    /// Keeps only the first line and drops a trailing carriage return, so "Fix bug\r\nDetails"
    /// gives "Fix bug".
    /// </summary>
    private static string Subject(string message) =>
        message.Split('\n', 2)[0].TrimEnd('\r');
}

internal enum CliCommandKind
{
    Help,
    Version,
    Status,
    Branches,
    Locks,
    Show,
    Textconv,
    Difftool,
    Conflicts,
    Merge,
    Account,
    Diff,
    Clone,
    GitInstances,
    GitClient,
    Hunks,
    Stage,
    Unstage,
    Discard,
    Rebase,
    Bisect,
    Submodule,
    Write
}

internal static class ExitCodes
{
    public const int Success = 0;
    public const int Differences = 1;
    public const int Usage = 2;
    public const int Repository = 3;
    public const int NotDiffable = 4;
    public const int Internal = 5;
    public const int Hosting = 6;
    public const int Interrupted = 130;
}

internal static class ErrorCodes
{
    public const string Usage = "usage";
    public const string Repository = "repository";
    public const string NotWritable = "notWritable";
    public const string Hosting = "hosting";
    public const string Internal = "internal";
    public const string Interrupted = "interrupted";
}
