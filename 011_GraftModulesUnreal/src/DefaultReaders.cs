using Graft.Core.Formats;
using Graft.Modules.Unreal.UAssetApi;
using Microsoft.Extensions.Logging;

namespace Graft.Modules.Unreal;

/// <summary>
/// The Unreal format with the readers the module ships.
/// </summary>
public static class DefaultReaders
{
    public static IFileFormat CreateUnrealFormat(ILoggerFactory loggerFactory)
    {
        ArgumentNullException.ThrowIfNull(loggerFactory);
        IAssetReader[] readers = [new UAssetApiReader(loggerFactory.CreateLogger<UAssetApiReader>())];
        return new UnrealAssetFormat(new ReaderRegistry(readers, loggerFactory.CreateLogger<ReaderRegistry>()));
    }
}
