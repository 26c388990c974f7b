namespace Graft.Core.Git.Submodules;

/// <summary>The submodules of a repository.</summary>
/// <param name="Status">
/// <see cref="GitOperationStatus.Succeeded"/> when the listing succeeded;
/// <see cref="GitOperationStatus.Failed"/> when the <c>git submodule status</c> invocation itself failed.
/// A repository with no submodules is <see cref="GitOperationStatus.Succeeded"/> with an empty
/// <see cref="Submodules"/>.
/// </param>
/// <param name="Message">Present only when <see cref="Status"/> is not <see cref="GitOperationStatus.Succeeded"/>.</param>
/// <param name="Submodules">The submodules in the order <c>git submodule status</c> reported them; empty on failure.</param>
public sealed record GitSubmoduleListResult(
    GitOperationStatus Status,
    string? Message,
    IReadOnlyList<GitSubmoduleInfo> Submodules);
