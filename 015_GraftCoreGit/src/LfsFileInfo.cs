namespace Graft.Core.Git;

/// <summary>
/// One Git LFS object of a work tree: the repository path (forward slashes), the size in bytes of the real
/// content, whether the content is present and the object id, i.e. <c>git lfs ls-files -l</c> normalized
/// away from its textual '*'/'-' column.
/// </summary>
public sealed record LfsFileInfo(string Path, long Size, bool Downloaded, string Oid);
