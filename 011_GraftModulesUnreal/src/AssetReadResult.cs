using System.Diagnostics.CodeAnalysis;
using Graft.Core.Model;

namespace Graft.Modules.Unreal;

/// <summary>
/// What a reader made of an asset: the package, or why it could not read it.
/// </summary>
public sealed record AssetReadResult
{
    private AssetReadResult(AssetPackage? package, string? unsupportedReason)
    {
        Package = package;
        UnsupportedReason = unsupportedReason;
    }

    /// <summary>True when <see cref="Package"/> holds the model.</summary>
    [MemberNotNullWhen(true, nameof(Package))]
    [MemberNotNullWhen(false, nameof(UnsupportedReason))]
    public bool IsSupported => Package is not null;

    public AssetPackage? Package { get; }

    public string? UnsupportedReason { get; }

    public static AssetReadResult Supported(AssetPackage package)
    {
        ArgumentNullException.ThrowIfNull(package);
        return new(package, null);
    }

    public static AssetReadResult Unsupported(string reason)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        return new(null, reason);
    }
}
