namespace Graft.Core.Git.Status;

//What a status letter means for the path it is on. 'Unmodified' is the porcelain 'unchanged' case.
public enum StatusChange
{
    /// <summary>
    /// Status letters are read per side, so a path may be Unmodified on one side and changed on the
    /// other.
    /// </summary>
    Unmodified,
    Modified,
    TypeChanged,
    Added,
    Deleted,
    Renamed,
    Copied,

    //An unmerged record's two status letters name the conflict's shape together rather than change kinds in their own
    //right.
    Unmerged
}

//What kind of porcelain record a status row came from. Copied shares the renamed record's shape.
public enum StatusEntryKind
{
    /// <summary>
    /// A changed tracked path with no rename, copy or conflict.
    /// </summary>
    Ordinary,
    Renamed,
    Copied,
    Unmerged,
    Untracked,
    Ignored
}
