using System.Collections.Generic;
using System.Linq;
using Graft.Core.Model;
using Graft.Core.Text;
using UAssetAPI;
using UAssetAPI.ExportTypes;
using UAssetAPI.PropertyTypes.Objects;
using UAssetAPI.UnrealTypes;

namespace Graft.Modules.Unreal.UAssetApi;

/// <summary>
/// What was read from a node's serialized tail: its pins, its user-defined
/// pins and the number of bytes consumed.
/// </summary>
internal sealed record NodeTail(IReadOnlyList<RawPin> Pins, IReadOnlyList<RawUserPin>? UserPins, int Consumed);
