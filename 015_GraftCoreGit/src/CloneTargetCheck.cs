namespace Graft.Core.Git;

/// <summary>
/// The result of validating a chosen clone destination. <c>Error</c> is <c>null</c> when the folder is
/// usable; otherwise it's the user-facing reason it can't be used.
/// </summary>
public sealed record CloneTargetCheck(string FullPath, string? Error, bool Exists)
{
    /// <summary>True when the folder can be cloned into.</summary>
    public bool IsValid => Error is null;
}
