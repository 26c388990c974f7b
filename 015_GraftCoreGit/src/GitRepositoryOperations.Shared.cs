namespace Graft.Core.Git;

/// <summary>
/// Shared guard for revisions that reach git as arguments: it throws rather than returning null, so
/// callers fail loudly on option-shaped input.
/// </summary>
internal static class GitRevisions
{
    /// <summary>
    /// Only the leading character is checked. A revision like "main-x" passes, and an empty string
    /// passes too.
    /// </summary>
    internal static void ThrowIfOption(string revision, [System.Runtime.CompilerServices.CallerArgumentExpression("revision")] string? name = null)
    {
        // Branch and tag names cannot begin with `-`, so the REST surface rejects the same
        // shape. Without this guard `new Branch("--help", …)` would ride a `--end-of-options`
        // commit straight past option parsing and defend against nothing.
        if (revision.StartsWith('-'))
        {
            throw new ArgumentException("A revision must not start with '-'.", name);
        }
    }
}
