using System;
using System.IO;
using System.Linq;
using System.Threading;
using Graft.Core.Diff;
using Graft.Core.Diff.Normalization;
using Graft.Core.Formats;
using Graft.Core.Model;
using Graft.Core.Text;
using Graft.Modules.Unreal.UAssetApi;
using UAssetAPI;

namespace Graft.Modules.Unreal;

/// <summary>
/// Saves the merged document into the library's own object model and writes
/// it to bytes: our file is the skeleton, so everything the user did not
/// touch survives. Disk-authoritative: the result is acknowledged only after
/// being read back and matching the document.
/// </summary>
public static class UnrealMergeWriter
{
    public static MergeWriteResult Write(ReadOnlyMemory<byte> ours, ReadOnlyMemory<byte> theirs, AssetPackage merged, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(merged);
        UAsset skeleton;
        AssetPackage ourDoc;
        // Our file is loaded first because it becomes the skeleton that the merge writes into;
        // theirs only donates exports.
        try { (skeleton, ourDoc) = Load(ours, cancellationToken); }
        catch (Exception exception) when (Graft.Modules.Unreal.UAssetApi.UAssetLoader.IsReadFailure(exception))
        { return MergeWriteResult.Refused(Texts.Get("Readers.UnrealMergeWriter.10") + exception.Message); }

        UAsset donor;
        AssetPackage theirDoc;
        try { (donor, theirDoc) = Load(theirs, cancellationToken); }
        catch (Exception exception) when (Graft.Modules.Unreal.UAssetApi.UAssetLoader.IsReadFailure(exception))
        { return MergeWriteResult.Refused(Texts.Get("Readers.UnrealMergeWriter.10") + exception.Message); }

        var transfer = new PackageTransfer(skeleton, ourDoc, donor, theirDoc);
        string? failure;
        try
        {
            // A transfer can fail in two ways, by returning a message or by throwing; both end as
            // the same refusal.
            failure = transfer.Apply(merged);
        }
        catch (TransferException exception)
        {
            failure = exception.Message;
        }
        if (failure is not null)
        {
            return MergeWriteResult.Refused(failure);
        }

        byte[] written;
        // Only the skeleton is serialised; the donor is used just as a source during the transfer.
        try { written = skeleton.WriteData().ToArray(); }
        catch (Exception exception) when (Graft.Modules.Unreal.UAssetApi.UAssetLoader.IsReadFailure(exception))
        { return MergeWriteResult.Refused(Texts.Get("Readers.UnrealMergeWriter.11") + exception.Message); }
        return Verify(written, merged, cancellationToken);
    }

    /// <summary>
    /// Reads the written bytes back and diffs them against the merged
    /// document: only identical, cosmetic-only or editor-only differences
    /// pass. An unreadable or differing result is refused.
    /// </summary>
    private static MergeWriteResult Verify(byte[] written, AssetPackage merged, CancellationToken cancellationToken)
    {
        AssetPackage readBack;
        try { readBack = Load(written, cancellationToken).Document; }
        catch (Exception exception) when (Graft.Modules.Unreal.UAssetApi.UAssetLoader.IsReadFailure(exception))
        { return MergeWriteResult.Refused(Texts.Get("Readers.UnrealMergeWriter.12") + exception.Message); }

        // The same categories as the format, so layout or editor-state drift from the round trip
        // does not refuse a merge.
        var differences = new AssetDiffer(new ModelNormalizer(), UnrealCategories.Value).Diff(merged, readBack);
        return differences.Kind is DiffKind.Identical or DiffKind.LayoutOnly or DiffKind.EditorStateOnly
            ? new MergeWriteResult(written)
            : MergeWriteResult.Refused(Texts.Get("Readers.UnrealMergeWriter.13") + string.Join(", ", differences.Exports.Take(3).Select(e => e.Path.Value)) + ").");
    }

    /// <summary>
    /// Throws instead of returning a failure, so every caller's IsReadFailure filter handles a bad
    /// header and a bad body alike.
    /// </summary>
    private static (UAsset Asset, AssetPackage Document) Load(ReadOnlyMemory<byte> content, CancellationToken cancellationToken)
    {
        var probe = HeaderProbe.Probe(content);
        if (!probe.IsSuccess)
        {
            throw new InvalidDataException(probe.Error);
        }
        // Preload dependencies are skipped here and in the thumbnail reader, which keeps the loads
        // consistent.
        var asset = Graft.Modules.Unreal.UAssetApi.UAssetLoader.Load(content, CustomSerializationFlags.SkipPreloadDependencyLoading);
        var document = new PackageMapper(asset, content).Map(probe.Format, cancellationToken);
        return (asset, document);
    }
}
