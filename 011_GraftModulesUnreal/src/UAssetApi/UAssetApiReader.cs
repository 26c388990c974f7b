using Graft.Core.Model;
using Microsoft.Extensions.Logging;
using UAssetAPI;

namespace Graft.Modules.Unreal.UAssetApi;

/// <summary>
/// Reads an asset with UAssetAPI (<see cref="UAssetLoader"/>) and maps it to the model with
/// <see cref="PackageMapper"/>. A package the library cannot read is unsupported, with the
/// library's message as the reason.
/// </summary>
internal sealed partial class UAssetApiReader(ILogger<UAssetApiReader> logger) : IAssetReader
{
    public string Id => "uassetapi";

    public AssetReadResult Read(ReadOnlyMemory<byte> content, AssetFormatInfo format, CancellationToken cancellationToken)
    {
        try
        {
            // Preload dependencies are skipped, as in the merge writer and the thumbnail reader.
            var asset = UAssetLoader.Load(content, CustomSerializationFlags.SkipPreloadDependencyLoading);
            var mapper = new PackageMapper(asset, content);
            var package = mapper.Map(format, cancellationToken);
            if (mapper.RawValueCount > 0 || mapper.UnreadPinTails > 0)
            {
                LogPartlyRead(mapper.RawValueCount, mapper.UnreadPinTails);
            }
            return AssetReadResult.Supported(package);
        }
        catch (Exception exception) when (UAssetLoader.IsReadFailure(exception))
        {
            LogReadFailed(exception);
            return AssetReadResult.Unsupported($"{exception.GetType().Name}: {exception.Message}");
        }
    }

    [LoggerMessage(Level = LogLevel.Debug, Message = "Read with {RawValues} raw property values and {UnreadPinTails} unread pin layouts")]
    private partial void LogPartlyRead(int rawValues, int unreadPinTails);

    [LoggerMessage(Level = LogLevel.Debug, Message = "UAssetAPI could not read the asset")]
    private partial void LogReadFailed(Exception exception);
}
