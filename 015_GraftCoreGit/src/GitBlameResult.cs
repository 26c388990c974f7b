namespace Graft.Core.Git;

/// <summary>The blame of one file. <see cref="Succeeded"/> is the whole question a caller reads
/// first; <paramref name="Status"/> says what went wrong otherwise.</summary>
/// <param name="Lines">Capped at <see cref="GitBlameReader.MaxOutputBytes"/> of output, which cuts
/// the tail off a very long file. <paramref name="Truncated"/> says a cut took place.</param>
public sealed record GitBlameResult(GitOperationStatus Status, IReadOnlyList<GitBlameLine> Lines,
    bool Truncated = false)
{
    /// <summary>
    /// Truncated is independent of Status: a succeeded result may still be missing the file's tail.
    /// </summary>
    public bool Succeeded => Status == GitOperationStatus.Succeeded;
}
