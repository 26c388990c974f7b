namespace Graft.Core.Git.Staging;

/// <summary>
/// Which way a patch is applied: into the index, out of it, or reversed off the work tree.
/// </summary>
public enum GitPatchMode
{
    Stage,
    Unstage,
    Discard
}

//What a file's patch header means for the operation.
public enum GitPatchFileKind
{
    /// <summary>
    /// Neither header mode says new nor deleted, so the file exists on both sides.
    /// </summary>
    Modified,

    //New-file mode in the patch header, or an added index entry.
    Added,

    //Deleted-file mode in the patch header, or a deleted index entry.
    Deleted
}
