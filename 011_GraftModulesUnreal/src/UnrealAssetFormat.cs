/*
 * Exposes Unreal packages to the host as a merge-writing format. Parsing probes the header, then
 * hands the bytes and the detected format to the injected reader registry. Merge writing is
 * delegated to UnrealMergeWriter. Display terms and property categories are static values shared
 * by every instance.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Graft.Core.Diff;
using Graft.Core.Formats;
using Graft.Core.Model;
using Graft.Core.Text;

namespace Graft.Modules.Unreal;

/// <summary>
/// Unreal Engine assets (.uasset/.umap), read through the registered readers.
/// </summary>
public sealed class UnrealAssetFormat : IMergeWritingFormat
{
    public IReadOnlyList<string> Extensions { get; } = [".uasset", ".umap"];

    private readonly ReaderRegistry _readers;

    public UnrealAssetFormat(ReaderRegistry readers)
    {
        ArgumentNullException.ThrowIfNull(readers);
        _readers = readers;
    }
    public string Id => "unreal";
    public string DisplayName => "Unreal Engine";

    public PropertyCategories Categories => UnrealCategories.Value;
    public DiffTerms Terms => _terms;

    /// <summary>
    /// Any extension other than the two listed gets no tag.
    /// </summary>
    public string? FileTag(string extension) => extension switch
    {
        ".uasset" => "BP",
        ".umap" => "MAP",
        _ => null,
    };

    public MergeWriteResult WriteMerged(ReadOnlyMemory<byte> ours, ReadOnlyMemory<byte> theirs, AssetPackage merged, CancellationToken cancellationToken)
        => UnrealMergeWriter.Write(ours, theirs, merged, cancellationToken);

    /// <summary>
    /// Parsing runs on the thread pool. The token can cancel the task before it starts, and it is
    /// also passed to the registry read.
    /// </summary>
    public Task<FormatParseResult> ParseAsync(ReadOnlyMemory<byte> content, string path, CancellationToken cancellationToken)
        => Task.Run(() => Parse(content, cancellationToken), cancellationToken);

    /// <summary>
    /// Built once, when the type is initialized. CreateTerms registers the embedded texts first so
    /// that every Texts.Get below finds the Unreal strings.
    /// </summary>
    private static readonly DiffTerms _terms = CreateTerms();

    private static DiffTerms CreateTerms()
    {
        UnrealTexts.EnsureRegistered();
        return new DiffTerms(
            One: Texts.Get("Unreal.Terms.One"),
            Few: Texts.Get("Unreal.Terms.Few"),
            Many: Texts.Get("Unreal.Terms.Many"),
            Plural: Texts.Get("Unreal.Terms.Plural"),
            LayoutOnly: Texts.Get("Unreal.Terms.LayoutOnly"),
            EditorStateOnly: Texts.Get("Unreal.Terms.EditorStateOnly"),
            CardNoun: "Exports");
    }

    private FormatParseResult Parse(ReadOnlyMemory<byte> content, CancellationToken cancellationToken)
    {
        var probe = HeaderProbe.Probe(content);
        if (!probe.IsSuccess)
        {
            // Not a package at all: reported as a failed document with the
            // raw bytes kept, never as an exception.
            return FormatParseResult.Parsed(new AssetPackage { FailureReason = probe.Error, RawData = EquatableArray.Create(content.Span) });
        }

        var result = _readers.Read(content, probe.Format, cancellationToken);
        // An unsupported read is reported with a localized prefix followed by the registry's
        // reason. A failed probe, by contrast, still yields a parsed package that carries the
        // failure reason.
        return result.IsSupported
            ? FormatParseResult.Parsed(result.Package)
            : FormatParseResult.Unsupported(Texts.Get("Readers.UnrealAssetFormat.9") + result.UnsupportedReason);
    }
}
