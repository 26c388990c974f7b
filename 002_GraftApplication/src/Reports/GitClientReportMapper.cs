/*
 * Turns Git client read and mutation results into versioned report records. Each method checks its
 * main input for null, then builds one report stamped with ReportSchema.Version and fixed command
 * and action strings, converting nested entries into DTOs with LINQ and ToList. Dates go through
 * ShowReportMapper.FormatDate, except in the reflog, which formats its own UTC string. Enum values
 * become strings through EnumNames.Of. The methods share no state, and the stash list and stash
 * detail both reuse Map for each entry.
 */
using System.Globalization;

using Graft.Core.Git;

namespace Graft.Application.Reports;

/// <summary>Maps the interactive-client read results onto their report documents.</summary>
public static class GitClientReportMapper
{
    /// <summary>Maps one stash entry.</summary>
    public static StashDto Map(GitStashEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        return new StashDto(entry.Index, entry.Selector, entry.Hash, entry.Branch, entry.Message, ShowReportMapper.FormatDate(entry.Date));
    }

    /// <summary>Maps the stash list.</summary>
    public static StashListReport MapStashes(IReadOnlyList<GitStashEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        // The list keeps the input order, and an empty input gives an empty list rather than null.
        return new StashListReport(ReportSchema.Version, "stash", "list",
            entries.Select(Map).ToList());
    }

    /// <summary>Maps a stash detail.</summary>
    public static StashShowReport MapStash(GitStashEntry entry, IReadOnlyList<GitStashFile> files, Func<string, bool> isStructured)
    {
        // The entry is not checked here; the call to Map below throws for a null entry.
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(isStructured);
        // The isStructured callback runs once per file with its current path, and its answer is
        // stored on that file's DTO.
        return new StashShowReport(ReportSchema.Version, "stash", "show", Map(entry),
            files.Select(f => new StashFileDto(f.File.Path, f.File.OldPath, EnumNames.Of(f.File.Kind), f.IsUntracked,
                isStructured(f.File.Path))).ToList());
    }

    /// <summary>Maps the tag list.</summary>
    public static TagListReport MapTags(IReadOnlyList<GitTagInfo> tags)
    {
        ArgumentNullException.ThrowIfNull(tags);
        // A tag without a tagger date keeps null instead of going through the date formatter.
        return new TagListReport(ReportSchema.Version, "tag", "list",
            tags.Select(t => new TagDto(t.Name, t.IsAnnotated, t.TargetHash, t.Message, t.TaggerName,
                t.TaggerDate is { } d ? ShowReportMapper.FormatDate(d) : null)).ToList());
    }

    /// <summary>Maps the reflog.</summary>
    public static ReflogReport MapReflog(string reference, IReadOnlyList<GitReflogEntry> entries, bool hasMore)
    {
        ArgumentNullException.ThrowIfNull(entries);
        // Dates are converted to UTC and written in an invariant-culture pattern ending in Z. For
        // example, a time at a +02:00 offset is shifted back two hours.
        return new ReflogReport(ReportSchema.Version, "reflog", reference,
            entries.Select(e => new ReflogEntryDto(e.Index, e.Selector, e.Hash, e.Message,
                e.Date.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture))).ToList(), hasMore);
    }

    /// <summary>Maps a blame page.</summary>
    public static BlameReport MapBlame(string path, string revision, GitBlameResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        return new BlameReport(ReportSchema.Version, "blame", path, revision, result.Truncated,
            result.Lines.Select(l => new BlameLineDto(l.LineNumber, l.Hash, l.OriginalLine, l.OriginalPath,
                l.AuthorName, l.AuthorEmail, ShowReportMapper.FormatDate(l.AuthorDate), l.Summary, l.Content,
                l.IsUncommitted)).ToList());
    }

    /// <summary>Maps a log page.</summary>
    public static LogReport MapLog(GitHistoryPage page, int skip)
    {
        ArgumentNullException.ThrowIfNull(page);
        // The last value is the offset for the next page. With a skip of 50 and a page of 20
        // commits, it is 70.
        return new LogReport(ReportSchema.Version, "log",
            page.Commits.Select(c => new CommitDto(c.Hash, c.Parents, c.AuthorName, c.AuthorEmail,
                ShowReportMapper.FormatDate(c.AuthorDate), c.Subject, c.Message)).ToList(),
            page.HasMore, skip + page.Commits.Count);
    }

    /// <summary>Maps a client mutation that has no structured conflicts.</summary>
    public static OperationReport MapOperation(string command, string action, GitOperationResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // Success collapses to "done"; otherwise the status enum name is used. This result type
        // carries no conflicts and no new head.
        return new OperationReport(ReportSchema.Version, command, action,
            result.Succeeded ? "done" : EnumNames.Of(result.Status), result.Message, Array.Empty<string>(), null);
    }

    /// <summary>Maps a patch apply or revert.</summary>
    public static OperationReport MapOperation(string command, string action, GitApplyResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // Unlike the plain mutation overload, the status name is written even on success, and
        // conflicts and the new head pass through.
        return new OperationReport(ReportSchema.Version, command, action,
            EnumNames.Of(result.Status), result.Message, result.Conflicts, result.NewHead);
    }

    /// <summary>Maps an undo or a redo preview or commit.</summary>
    public static UndoReport MapUndo(GitUndoResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        GitUndoPlan? plan = result.Plan;
        // Without a plan, the branch, hashes, undone operation and mode are all null.
        return new UndoReport(ReportSchema.Version, "undo", EnumNames.Of(result.Status), false,
            result.Message, plan?.Branch, plan?.FromHash, plan?.ToHash, plan?.UndoneOperation,
            plan is null ? null : EnumNames.Of(plan.Mode));
    }
}
