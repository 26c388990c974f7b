namespace Graft.Core.Model;

/// <summary>A custom serialization version, keyed by its GUID.</summary>
public sealed record CustomVersion(Guid Key, int Version);

/// <summary>The engine version that saved a package.</summary>
public sealed record EngineVersion(int Major, int Minor, int Patch, uint Changelist, string Branch)
{
    /// <summary>No engine version recorded.</summary>
    public static EngineVersion Unknown { get; } = new(0, 0, 0, 0, string.Empty);
}
