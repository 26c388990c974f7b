namespace Graft.Core.Git;

//How a file changed between two revisions.
public enum GitChangeKind
{
    Added,
    Modified,
    Deleted,
    Renamed,
    TypeChanged
}

//The shape of an unmerged path's conflict.
public enum GitConflictKind
{
    /// <summary>
    /// Each value names the conflict by both sides together, so deletes and adds appear from either
    /// side's point of view.
    /// </summary>
    BothModified,
    BothAdded,
    DeletedByUs,
    DeletedByThem,
    BothDeleted,
    AddedByUs,
    AddedByThem
}

//What a line in a diff hunk is.
public enum GitDiffLineKind
{
    Context,
    Added,
    Removed
}

//What a file's diff holds.
public enum GitFileDiffKind
{
    /// <summary>
    /// Only Text diffs carry hunks of lines; Binary and TooLarge report the file without line
    /// content.
    /// </summary>
    Text,
    Binary,
    TooLarge
}
