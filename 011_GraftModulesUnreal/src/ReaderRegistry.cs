using Graft.Core.Model;
using Microsoft.Extensions.Logging;

namespace Graft.Modules.Unreal;

/// <summary>
/// The readers an asset is offered to, in order: the first that reads it gives the package. When
/// none does, the result says why each one declined.
/// </summary>
public sealed partial class ReaderRegistry
{
    private readonly IReadOnlyList<IAssetReader> _readers;
    private readonly ILogger<ReaderRegistry> _logger;

    public ReaderRegistry(IReadOnlyList<IAssetReader> readers, ILogger<ReaderRegistry> logger)
    {
        ArgumentNullException.ThrowIfNull(readers);
        ArgumentNullException.ThrowIfNull(logger);
        _readers = readers;
        _logger = logger;
    }

    public AssetReadResult Read(ReadOnlyMemory<byte> content, AssetFormatInfo format, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(format);
        var reasons = new List<string>();
        foreach (var reader in _readers)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var result = reader.Read(content, format, cancellationToken);
            if (result.IsSupported)
            {
                return result;
            }
            LogDeclined(reader.Id, result.UnsupportedReason);
            reasons.Add(reader.Id + ": " + result.UnsupportedReason);
        }
        return AssetReadResult.Unsupported(reasons.Count > 0 ? string.Join("; ", reasons) : "No reader is registered.");
    }

    [LoggerMessage(Level = LogLevel.Debug, Message = "Reader {Reader} declined the asset: {Reason}")]
    private partial void LogDeclined(string reader, string reason);
}
