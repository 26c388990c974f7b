using Graft.Core.Model;

namespace Graft.Modules.Unreal.UAssetApi;

/// <summary>
/// One pin, as UAssetAPI reads it. Nothing here is resolved yet: sub-objects are
/// table indices, and links name another node by its object index, which only
/// means something once every node has been read.
/// </summary>
internal sealed record RawPin(
    Guid PinId,
    string Name,
    PinDirection Direction,
    RawPinType Type,
    string DefaultValue,
    int DefaultObject,
    string DefaultText,
    IReadOnlyList<(int OwningNode, Guid PinId)> Links,
    uint Flags);
