namespace Graft.Core.Formats;

/// <summary>
/// What a format did (or refused to do) with a merge request.
///
/// A refusal is a value, not an exception: "the format does not know how to write this"
/// and "this selection is not something it can write" are everyday occurrences here, not
/// failures, and the caller reports them without treating them as a crash.
/// </summary>
public sealed record MergeWriteResult(byte[]? Content, string? Problem = null)
{
    /// <summary>True when <see cref="Content"/> is present — the write happened.</summary>
    public bool IsWritten => Content != null;

    /// <summary>
    /// A refusal has no content, so IsWritten is false. The problem text is what the caller reports
    /// in place of an exception.
    /// </summary>
    public static MergeWriteResult Refused(string problem) => new(null, problem);
}
