using System.Threading;

using Graft.Core.Model;

namespace Graft.Core.Formats;

/// <summary>
/// Een formaat dat het samenvoegen zelf afrondt.
///
/// Niet ieder formaat is datzelfde. Een tekstformaat benoemt achteraf alleen maar wat de
/// twee versies gemeen hebben en schrijft dat naar één bestand. Een formaat dat dit
/// interface implementeert, schrijft de samengevoegde inhoud zelf, in plaats van losse
/// handelingen op tekst toe te passen.
/// </summary>
public interface IMergeWritingFormat : IFileFormat
{
    /// <summary>
    /// Schrijft de samengevoegde inhoud in plaats van een eigen regel om de berichten
    /// samen te vatten.
    ///
    /// <para>
    /// De twee oorspronkelijke bestanden en het samengevoegde pakket horen erbij: het
    /// schrijven baseert zich op wat inspectie al wist.
    /// </para>
    /// </summary>
    MergeWriteResult WriteMerged(ReadOnlyMemory<byte> ours, ReadOnlyMemory<byte> theirs, AssetPackage merged, CancellationToken cancellationToken);
}
