using Graft.Core.Git;

namespace Graft.Application.Reports;

/// <summary>
/// Maps the Graft Core's unmerged-entry records to the <c>graft.conflicts/v1</c> report contract —
/// pure and deterministic (entry order preserved). The caller supplies <c>isStructured</c> to
/// classify each conflicted path.
/// </summary>
public static class ConflictsReportMapper
{
    /// <summary>
    /// Map one repository's conflicts to a <c>conflicts</c> report (entries unchanged — the caller
    /// already read them). <paramref name="isStructured"/> classifies each conflicted path: structured
    /// game asset (true) or plain text (false). Deterministic; never writes.
    /// </summary>
    public static ConflictsReport Map(string repositoryRoot, IReadOnlyList<GitConflictEntry> entries, Func<string, bool> isStructured)
    {
        // All three arguments are checked before any entry is read, so a null fails with nothing
        // built; an empty entry list is allowed and yields HasConflicts false with an empty Files
        // list.
        ArgumentNullException.ThrowIfNull(repositoryRoot);
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentNullException.ThrowIfNull(isStructured);
        // Files keeps entry order, and isStructured runs once per entry on its path.
        return new ConflictsReport(
            ReportSchema.Version,
            "conflicts",
            repositoryRoot,
            HasConflicts: entries.Count > 0,
            Files: entries.Select(e => new ConflictFileDto(e.Path, EnumNames.Of(e.Kind), CodeOf(e.Kind), e.Base is not null, e.Ours is not null, e.Theirs is not null, isStructured(e.Path))).ToList());
    }

    /// <summary>The Porcelain-v2 two-letter conflict code for an <see cref="GitConflictKind"/> — the
    /// `XY` shown in `graft status` and a `U`/`A`/`D` mnemonic (`UU`/`AA`/`DU`/`UD`/`DD`/`AU`/`UA`).</summary>
    public static string CodeOf(GitConflictKind kind) => kind switch
    {
        GitConflictKind.BothModified => "UU",
        GitConflictKind.BothAdded => "AA",
        GitConflictKind.DeletedByUs => "DU",
        GitConflictKind.DeletedByThem => "UD",
        GitConflictKind.BothDeleted => "DD",
        GitConflictKind.AddedByUs => "AU",
        _ => "UA",
    };
}
