using Graft.Application.Repositories;
using Graft.Core.Diff;
using Graft.Core.Formats;
using Graft.Core.Git;
using Graft.Core.Model;
using Graft.Core.Text;
using Microsoft.Extensions.Logging;

namespace Graft.Application.Assets;

/// <summary>Dumps and compares files by path alone, outside any Git repository or package.</summary>
/// <remarks>
/// Nothing here resolves a module, checks out a ref or consults the object store, so the operations
/// work on any two files on disk.
///
/// <list type="bullet">
/// <item>When a format recognises a file, it is parsed as a real package; otherwise a dump falls back
/// to a binary note and a comparison to a plain text diff.</item>
/// <item>Size is checked while the file is open, before its content is allocated, and files over
/// 512 MiB are refused.</item>
/// </list>
/// </remarks>
public sealed partial class StandaloneFileService
{
    private readonly FormatRegistry _formats;
    private readonly GitDiffReader _diff;
    private readonly ILogger<StandaloneFileService> _logger;

    public StandaloneFileService(FormatRegistry formats, GitDiffReader diff, ILogger<StandaloneFileService> logger)
    {
        ArgumentNullException.ThrowIfNull(formats);
        ArgumentNullException.ThrowIfNull(diff);
        ArgumentNullException.ThrowIfNull(logger);
        _formats = formats;
        _diff = diff;
        _logger = logger;
    }

    /// <summary>True for paths that name no file at all, as git's notation for absence on either side.</summary>
    public static bool IsNullDevice(string path) =>
        string.Equals(path, "/dev/null", StringComparison.Ordinal)
        || string.Equals(path, "NUL", StringComparison.OrdinalIgnoreCase);

    public async Task<TextDumpResult> DumpAsync(string path, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);

        var read = await ReadAsync(path, cancellationToken).ConfigureAwait(false);
        // A read problem comes only from a file over the size limit; it is reported as the dump
        // text.
        if (read.Problem is { } problem)
        {
            LogNotDumped(path, problem);
            return new TextDumpResult(false, $"[graft] {problem}\n");
        }

        var content = read.Content;
        var format = _formats.Find(path);
        if (format is null)
        {
            // An unrecognised file still produces a dump, as a binary note with the reason.
            return NotDumped(path, content, Texts.Get("App.StandaloneFileService.56"));
        }

        // Checked before the format gets it: an LFS pointer is text, and parsing it would report a
        // failure about the pointer rather than that the file's content is not here.
        var pointer = LfsPointer.TryParse(content.Span);
        if (pointer is not null)
        {
            // The first 12 characters of the object id are enough to name the missing content.
            return NotDumped(path, content, Texts.Format("App.StandaloneFileService.57", pointer.Oid[..12]));
        }

        var parsed = await format.ParseAsync(content, path, cancellationToken).ConfigureAwait(false);
        if (parsed.Status != FormatParseStatus.Parsed)
        {
            return NotDumped(path, content, parsed.Reason ?? Texts.Get("App.StandaloneFileService.58"));
        }
        // A package can parse but still carry its own failure, which is reported the same way as a
        // failed parse.
        if (parsed.Package.FailureReason is { } failure)
        {
            return NotDumped(path, content, failure);
        }

        LogDumped(path, format.Id);
        return new TextDumpResult(true, AssetTextDump.Build(parsed.Package, format.DisplayName));
    }

    public async Task<FileDiffView> DiffFilesAsync(string oldPath, string newPath, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(oldPath);
        ArgumentException.ThrowIfNullOrEmpty(newPath);

        // The new side names the format; a deletion has no new side, so the old one does. When
        // neither has a format, git compares the two paths as text.
        var format = IsNullDevice(newPath) ? null : _formats.Find(newPath);
        // A null device stands for a missing side, so it never chooses the format.
        format ??= IsNullDevice(oldPath) ? null : _formats.Find(oldPath);
        if (format is null)
        {
            return FileDiffView.FromText(await _diff.ReadNoIndexAsync(oldPath, newPath, cancellationToken).ConfigureAwait(false));
        }

        var oldRead = await ReadAsync(oldPath, cancellationToken).ConfigureAwait(false);
        var newRead = await ReadAsync(newPath, cancellationToken).ConfigureAwait(false);
        // Either side over the limit ends the comparison; when both are, the old side's message is
        // used.
        if ((oldRead.Problem ?? newRead.Problem) is { } problem)
        {
            // Read problems come only from the size check, so TooLarge is always the status here.
            return Asset(AssetDiffResult.Without(AssetDiffStatus.TooLarge, problem));
        }

        // Identical bytes need no parse: the answer is that nothing changed.
        if (!oldRead.IsAbsent && !newRead.IsAbsent && oldRead.Content.Span.SequenceEqual(newRead.Content.Span))
        {
            return Asset(new AssetDiffResult { Status = AssetDiffStatus.Diffed, Diff = new AssetDiff { Kind = DiffKind.Identical } });
        }

        var oldParse = oldRead.IsAbsent

            // Empty rather than absent, because the differ reads an empty package as "nothing here",
            // which is the same answer and spares it a special case.
            ? Task.FromResult(FormatParseResult.Parsed(new AssetPackage()))
            : format.ParseAsync(oldRead.Content, oldPath, cancellationToken);
        var newParse = newRead.IsAbsent
            ? Task.FromResult(FormatParseResult.Parsed(new AssetPackage()))
            : format.ParseAsync(newRead.Content, newPath, cancellationToken);

        // Both parses start before either is awaited, so the two sides can parse at the same time.
        var oldResult = await oldParse.ConfigureAwait(false);
        var newResult = await newParse.ConfigureAwait(false);

        // Unsupported is reported whichever side caused it.
        foreach (var side in new[] { oldResult, newResult })
        {
            if (side.Status != FormatParseStatus.Parsed)
            {
                return Asset(AssetDiffResult.Without(
                    side.Status == FormatParseStatus.Unsupported ? AssetDiffStatus.Unsupported : AssetDiffStatus.Failed,
                    side.Reason));
            }
        }

        // Off the calling thread, because comparing large packages is the whole cost of the operation.
        var differ = new AssetDiffer(format.Categories);
        // The cancellation token only prevents the work from starting; it does not stop a
        // comparison already running.
        var diff = await Task.Run(() => differ.Diff(oldResult.Package, newResult.Package), cancellationToken).ConfigureAwait(false);
        LogCompared(oldPath, newPath, format.Id);
        return Asset(new AssetDiffResult
        {
            Status = AssetDiffStatus.Diffed,
            Diff = diff,
            FormatId = format.Id,
            FormatName = format.DisplayName,
            // The format's own vocabulary for the report.
            Terms = format.Terms,

            // Both sides' format notes, so an old dump compared with a new one keeps what each side says.
            OldFormat = oldResult.Package?.Format,
            NewFormat = newResult.Package?.Format,
        });
    }

    private static FileDiffView Asset(AssetDiffResult result) => new(
        FileDiffViewKind.Asset, AssetDiffSummary.Describe(result), Array.Empty<GitDiffHunk>(), result);

    private TextDumpResult NotDumped(string path, ReadOnlyMemory<byte> content, string reason)
    {
        LogNotDumped(path, reason);

        return new TextDumpResult(false, AssetTextDump.BinaryNote(content.Span, reason));
    }

    /// <summary>
    /// Reads a file whole, or nothing: the length is checked from the open stream before any buffer is
    /// allocated, so an oversized file is refused without reading it.
    /// </summary>
    private static async Task<FileRead> ReadAsync(string path, CancellationToken cancellationToken)
    {
        if (IsNullDevice(path))
        {
            // An absent side reads as empty content with no problem, so it is not counted as a
            // failure.
            return new FileRead(ReadOnlyMemory<byte>.Empty, IsAbsent: true, Problem: null);
        }

        // Shared for reading, writing and deletion, so a file another program holds open can still be read.
        await using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete,
            bufferSize: 81920, useAsync: true);
        // The limit is 512 MiB, 536870912 bytes; a 600 MiB file is reported as 600 against 512.
        if (stream.Length > AssetDiffService.MaxAssetBytes)
        {
            return new FileRead(ReadOnlyMemory<byte>.Empty, IsAbsent: false,
                Texts.Format("App.StandaloneFileService.59", stream.Length / (1024 * 1024), AssetDiffService.MaxAssetBytes / (1024 * 1024)));
        }

        // The length read earlier sizes the buffer, and ReadExactlyAsync throws if the file ends
        // before it is filled.
        var content = new byte[stream.Length];
        await stream.ReadExactlyAsync(content, cancellationToken).ConfigureAwait(false);
        return new FileRead(content, IsAbsent: false, Problem: null);
    }

    /// <summary>One side's bytes, with its absence made explicit rather than read as a failure.</summary>
    private sealed record FileRead(ReadOnlyMemory<byte> Content, bool IsAbsent, string? Problem);

    [LoggerMessage(EventId = 6600, EventName = "App.StandaloneDumped", Level = LogLevel.Debug,
        Message = "Text dump of {Path} built with format {Format}")]
    private partial void LogDumped(string path, string format);

    [LoggerMessage(EventId = 6601, EventName = "App.StandaloneNotDumped", Level = LogLevel.Debug,
        Message = "Text dump of {Path} not built: {Reason}")]
    private partial void LogNotDumped(string path, string reason);

    [LoggerMessage(EventId = 6602, EventName = "App.StandaloneCompared", Level = LogLevel.Debug,
        Message = "Files {OldPath} and {NewPath} compared with format {Format}")]
    private partial void LogCompared(string oldPath, string newPath, string format);
}
