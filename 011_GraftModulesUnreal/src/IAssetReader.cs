using Graft.Core.Model;

namespace Graft.Modules.Unreal;

/// <summary>
/// Reads one routed asset and reports what it found there.
/// </summary>
public interface IAssetReader
{
    /// <summary>
    /// Stable identifier recorded against any finding this reader produces, so the report can say
    /// which decoding a given fact came from rather than implying a single authoritative one.
    /// </summary>
    string Id { get; }

    /// <summary>
    /// Reads the given asset content in the given format.
    /// </summary>
    AssetReadResult Read(ReadOnlyMemory<byte> content, AssetFormatInfo format, CancellationToken cancellationToken);
}
