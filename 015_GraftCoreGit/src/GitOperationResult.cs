namespace Graft.Core.Git;

/// <summary>Terminal result of a provider operation wrapper.</summary>
public sealed record GitOperationResult(GitOperationStatus Status, string? Message = null, string? Details = null)
{
    public static GitOperationResult Success { get; } = new(GitOperationStatus.Succeeded);

    /// <summary>
    /// Only Succeeded counts as success; any other status, including one with no message, is a
    /// failure.
    /// </summary>
    public bool Succeeded => Status == GitOperationStatus.Succeeded;
}
