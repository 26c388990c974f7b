namespace Graft.Application.Workspaces;

/// <summary>
/// Outcome of the persisted-workspace restore performed during startup.
/// </summary>
/// <param name="Opened">Repositories that were reopened from settings.</param>
/// <param name="Missing">Recent-repository paths that no longer exist on disk.</param>
public sealed record WorkspaceRestoreResult(
    IReadOnlyList<WorkspaceRepository> Opened,
    IReadOnlyList<MissingRepository> Missing);
