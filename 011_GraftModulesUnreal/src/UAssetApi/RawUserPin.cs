using Graft.Core.Model;

namespace Graft.Modules.Unreal.UAssetApi;

/// <summary>
/// A user-defined pin: `NewVar_0` in a function's signature or a local, a terminal
/// in a switch, and so on. Unlike <see cref="RawPin" />, it carries no node to
/// belong to and no links.
/// </summary>
internal sealed record RawUserPin(
    string Name,
    RawPinType Type,
    PinDirection Direction,
    string DefaultValue);
