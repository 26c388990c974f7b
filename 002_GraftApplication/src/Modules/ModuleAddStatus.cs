namespace Graft.Application.Modules;

/// <summary>
/// How a requested path resolved when added as a module.
/// </summary>
public enum ModuleAddStatus
{
    /// <summary>Added.</summary>
    Added,

    /// <summary>Nothing exists at the path.</summary>
    NotFound,

    /// <summary>No module manifest was found at the path.</summary>
    NoManifest,

    /// <summary>The manifest exists but does not describe a valid module.</summary>
    Invalid,

    /// <summary>A module of that name is already registered.</summary>
    Duplicate,
}
