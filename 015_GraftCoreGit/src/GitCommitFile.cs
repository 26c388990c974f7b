namespace Graft.Core.Git;

/// <summary>
/// One file a commit changed. <paramref name="OldPath"/> is the source side of a rename and
/// <see langword="null"/> otherwise.
/// </summary>
public sealed record GitCommitFile(GitChangeKind Kind, string Path, string? OldPath = null)
{
    /// <summary>Lines added; <see langword="null"/> for a binary file or when not counted.</summary>
    public int? Additions { get; init; }

    /// <summary>Lines removed; <see langword="null"/> for a binary file or when not counted.</summary>
    public int? Deletions { get; init; }
}
