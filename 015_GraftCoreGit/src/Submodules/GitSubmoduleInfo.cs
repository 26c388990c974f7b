namespace Graft.Core.Git.Submodules;

/// <summary>
/// One submodule as reported by <c>git submodule status</c>: its working-tree path, plus everything
/// declared in <c>.gitmodules</c> (name, url, branch) when that file is readable.
/// </summary>
/// <param name="Path">Working-tree path relative to the repository root, as reported by git.</param>
/// <param name="Name">Submodule name from <c>.gitmodules</c>; <see langword="null"/> when it is not declared there.</param>
/// <param name="Url">Remote URL from <c>.gitmodules</c>; <see langword="null"/> when unknown.</param>
/// <param name="Branch">Branch to track from <c>.gitmodules</c>; <see langword="null"/> when none is declared.</param>
/// <param name="Commit">The commit SHA reported for the submodule.</param>
/// <param name="Status">What the status tool found at <see cref="Path"/>.</param>
/// <param name="Describe">
/// The describe name git appends in parentheses to the status line; <see langword="null"/> when the
/// line carries none.
/// </param>
public sealed record GitSubmoduleInfo(
    string Path,
    string? Name,
    string? Url,
    string? Branch,
    string Commit,
    GitSubmoduleStatus Status,
    string? Describe);
