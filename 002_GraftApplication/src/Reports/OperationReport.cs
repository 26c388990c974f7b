/*
 * Defines JSON-ready report records and maps Git staging results into them. The hunk mapper copies
 * each hunk and its lines into DTOs, turning enum values into their names through EnumNames.Of.
 * The other two overloads reduce an operation result to its status name and message. Every report
 * is stamped with ReportSchema.Version.
 */
using Graft.Core.Git;
using Graft.Core.Git.Staging;

namespace Graft.Application.Reports;

/// <summary>
/// Generic report for operations that reply with simple status, message, and optional head/conflicts.
/// </summary>
public sealed record OperationReport(
    int SchemaVersion,
    string Command,
    string Action,
    string Status,
    string Message,
    IReadOnlyList<string> Conflicts,
    string Head);

/// <summary>
/// Report listing the hunks of a file's patch source.
/// </summary>
public sealed record PatchSourceReport(
    int SchemaVersion,
    string Command,
    string Path,
    bool Staged,
    string FileKind,
    IReadOnlyList<HunkDto> Hunks);

/// <summary>
/// Mapped helpers that produce the JSON-ready report shapes from Git primitives.
/// </summary>
public static class PartialReportMapper
{
    public static PatchSourceReport Map(GitPatchSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // The list is built eagerly with ToList, so the report holds fixed hunks. Each line's kind
        // becomes its name, while both line numbers pass through unchanged.
        var hunks = source.Hunks
            .Select(h => new HunkDto(
                h.OldStart,
                h.OldCount,
                h.NewStart,
                h.NewCount,
                h.Section,
                [.. h.Lines.Select(l => new HunkLineDto(
                    EnumNames.Of(l.Kind), l.Text, l.OldLineNumber, l.NewLineNumber))]))
            .ToList();

        // The command is fixed to "hunks" and the file kind is stored as a name.
        return new PatchSourceReport(
            ReportSchema.Version,
            "hunks",
            source.Path,
            source.IsStaged,
            EnumNames.Of(source.FileKind),
            hunks);
    }

    /// <summary>
    /// The path may be null and passes through as is; a null command or result throws before
    /// anything is built.
    /// </summary>
    public static FeatureOperationReport Map(string command, string? path, GitOperationResult result)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(result);
        return new FeatureOperationReport(
            ReportSchema.Version,
            command,
            EnumNames.Of(result.Status),
            result.Message,
            path);
    }

    /// <summary>
    /// This has the same shape as the overload above, but for a patch source result: only status
    /// and message are kept, not any hunks.
    /// </summary>
    public static FeatureOperationReport Map(string command, string? path, GitPatchSourceResult result)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(result);
        return new FeatureOperationReport(
            ReportSchema.Version,
            command,
            EnumNames.Of(result.Status),
            result.Message,
            path);
    }
}
