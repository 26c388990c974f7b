namespace Graft.Core.Git;

/// <summary>
/// One object read through <c>git cat-file --batch</c>. For <see cref="CatFileStatus.Found"/> it
/// carries the object's type, id, size and content; <see cref="CatFileStatus.TooLarge"/> carries all
/// but the content; the other statuses carry only the name asked for.
/// </summary>
public sealed record CatFileResult(
    string ObjectName,
    CatFileStatus Status,
    string? ObjectType,
    string? ObjectId,
    long Size,
    ReadOnlyMemory<byte> Content)
{
    /// <summary>True when the content was read.</summary>
    public bool IsFound => Status == CatFileStatus.Found;

    /// <summary>An answer without an object.</summary>
    public static CatFileResult NotFound(string objectName, CatFileStatus status) =>
        new(objectName, status, null, null, 0, ReadOnlyMemory<byte>.Empty);
}
