namespace Graft.Core.Git;

/// <summary>One stage of a conflicted path in the index, from
/// <c>git ls-files --unmerged</c>: the object
/// id of that stage's content and the Git file mode it was staged
/// with, which a resolution or an editor writing the file back
/// needs.</summary>
public sealed record GitConflictStage(string Oid, string Mode);

/// <summary>One conflicted path. A missing stage is one that
/// <c>git ls-files --unmerged</c> does not report, and the absent
/// side drives the resolution kind ("Take deleted …").
/// </summary>
public sealed record GitConflictEntry(
    string Path,
    GitConflictStage? Base,
    GitConflictStage? Ours,
    GitConflictStage? Theirs)
{
    /// <summary>The resolution kind the stages imply.</summary>
    public GitConflictKind Kind => (Base, Ours, Theirs) switch
    {
        (null, not null, not null) => GitConflictKind.BothAdded,
        (null, not null, null) => GitConflictKind.AddedByUs,
        (null, null, not null) => GitConflictKind.AddedByThem,
        (_, not null, not null) => GitConflictKind.BothModified,
        (_, not null, null) => GitConflictKind.DeletedByThem,
        (_, null, not null) => GitConflictKind.DeletedByUs,
        (_, null, null) => GitConflictKind.BothDeleted,
    };

    /// <summary>The stage as a revision spec — <c>:0:path</c> is the
    /// index, <c>:2:path</c> ours, <c>:3:path</c> theirs — for
    /// <c>git show</c> and <c>git cat-file --batch</c>.</summary>
    public string Spec(int stage) => $":{stage}:{Path}";
}
