namespace Graft.Core.Git;

//What moved in the work tree, the index or the refs is reported rather than the whole repository state model.
[Flags]
public enum RepositoryChangeKinds
{
    None = 0,
    WorkTree = 1 << 0,
    Index = 1 << 1,
    Refs = 1 << 2,
    Config = 1 << 3,
    Operation = 1 << 4,
    /// <summary>
    /// All is every flag set; keep it in step when adding a kind, or listeners asking for All will
    /// miss it.
    /// </summary>
    All = WorkTree | Index | Refs | Config | Operation
}

//The outcome of opening a repository.
public enum RepositoryOpenStatus
{
    /// <summary>
    /// Only Opened yields a repository; every other value says why opening stopped.
    /// </summary>
    Opened,
    DirectoryNotFound,
    NotARepository,
    BareRepository,
    GitNotFound,
    GitTooOld,
    Failed
}
