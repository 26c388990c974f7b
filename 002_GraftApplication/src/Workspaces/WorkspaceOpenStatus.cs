namespace Graft.Application.Workspaces;

/// <summary>What happened when a path was asked for.</summary>
public enum WorkspaceOpenStatus
{
    /// <summary>Opened just now.</summary>
    Opened,

    /// <summary>Already open; its window should be raised rather than a second one created.</summary>
    AlreadyOpen,

    /// <summary>The path could not be opened.</summary>
    Failed,
}
