namespace Graft.Core.Git;

/// <summary>
/// The repository's declared LFS fetch filter: the <c>lfs.fetchinclude</c> and <c>lfs.fetchexclude</c>
/// patterns that decide which objects a partial clone actually downloads.
/// </summary>
/// <remarks>
/// This is state the repository itself carries, so it travels with the repository rather than the
/// machine.
/// </remarks>
/// <param name="Include">Patterns a partial clone downloads.</param>
/// <param name="Exclude">Patterns a download skips.</param>
public sealed record GitLfsFetchFilter(
    IReadOnlyList<string> Include,
    IReadOnlyList<string> Exclude
)
{
    /// <summary>
    /// Parses a comma-separated pattern list, which is how Git stores it.
    /// </summary>
    /// <remarks>
    /// Takes the raw string rather than an already-split list: the split has to match Git's own parsing
    /// exactly, or the workbench and <c>git-lfs</c> would disagree about what a filter means.
    /// </remarks>
    public static GitLfsFetchFilter FromText(string? include, string? exclude) =>
        new(Split(include), Split(exclude));

    private static IReadOnlyList<string> Split(string? text)
    {
        // Null and empty input both give an empty list, matching what WriteAsync unsets.
        if (text is not { Length: > 0 }) return [];

        // Entries are trimmed and blanks dropped, so " a, ,b," becomes ["a", "b"]; joining that
        // back with commas on write gives "a,b", not the original text.
        return [.. text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)];
    }
}
