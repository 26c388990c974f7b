using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Graft.Core.Git;

namespace Graft.Application.Reports;

/// <summary>
/// Folds a read commit and its changed files onto the <c>show</c> report. Files
/// are listed in the order they are given and are not reordered.
/// </summary>
public static class ShowReportMapper
{
    /// <summary>
    /// Builds the report with schema version 1 and command "show". Files keep their given order,
    /// and isStructured is called once per file path.
    /// </summary>
    public static ShowReport Map(
        GitCommitInfo commit,
        IReadOnlyList<GitCommitFile> files,
        Func<string, bool> isStructured)
    {
        // Fails on null arguments before any mapping, so a partial report is never built.
        System.ArgumentNullException.ThrowIfNull(commit);
        System.ArgumentNullException.ThrowIfNull(files);
        System.ArgumentNullException.ThrowIfNull(isStructured);

        // The date goes through FormatDate, so an author at +02:00 stays "…T10:00:00+02:00"
        // instead of being shifted to UTC.
        return new ShowReport(
            ReportSchema.Version, "show",
            new CommitDto(
                commit.Hash, commit.Parents, commit.AuthorName, commit.AuthorEmail,
                FormatDate(commit.AuthorDate), commit.Subject, commit.Message),
            files.Select(f => new CommitFileDto(
                    f.Path, f.OldPath, EnumNames.Of(f.Kind), isStructured(f.Path)))
                .ToList());
    }

    /// <summary>
    /// The date in ISO-8601 form, carrying its own offset, which is kept and never
    /// converted away.
    /// </summary>
    public static string FormatDate(DateTimeOffset date)
        => date.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
}
