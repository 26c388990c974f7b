using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using Graft.Core.Cache;
using Graft.Core.Diff;
using Graft.Core.Formats;
using Graft.Core.Git;
using Graft.Core.Merge;
using Graft.Core.Model;
using Graft.Core.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Graft.Application.Assets;

/// <summary>
/// Diffs two versions of a binary asset: resolves each side's content (working-copy file,
/// Git revision, or Git LFS object), dispatches to the right format from the
/// <see cref="FormatRegistry"/>, and builds the semantic diff. Engine only — the
/// caller renders the result.
/// </summary>
public sealed partial class AssetDiffService
{
	/// <summary>
	/// Largest asset, in bytes, the service will read and parse — anything larger is reported
	/// <see cref="AssetDiffStatus.TooLarge"/> instead of diffed. The service reads the whole
	/// asset into memory, so a multi-gigabyte asset would exhaust it before the differ ever saw it.
	/// </summary>
	public const long MaxAssetBytes = 512L * 1024 * 1024;

	/// <summary>
	/// The built-in formats keep no per-diff state, so one shared differ per format serves
	/// every concurrent diff instead of allocating a new one each time.
	/// </summary>
	private readonly ConcurrentDictionary<string, AssetDiffer> _differs = new(StringComparer.Ordinal);

	private readonly RepositoryLocation _location;

	private readonly CatFileSession _catFile;

	private readonly LfsObjectStore _lfs;

	private readonly FormatRegistry _formats;

	private readonly ModelCache _cache;

	private readonly ILogger<AssetDiffService> _logger;

	[LoggerMessage(
		EventId = 6100,
		EventName = "App.AssetDiffed",
		Level = LogLevel.Debug,
		Message = "Asset diff of {Path}: {Status}, {Kind}, {ExportCount} differing exports in {ElapsedMs} ms")]
	private partial void LogDiffed(string path, AssetDiffStatus status, DiffKind? kind, int exportCount, double elapsedMs);

	[LoggerMessage(
		EventId = 6101,
		EventName = "App.AssetNotDiffed",
		Level = LogLevel.Debug,
		Message = "Asset diff of {Path} not built: {Status}")]
	private partial void LogNotDiffed(string path, AssetDiffStatus status);

	[LoggerMessage(
		EventId = 6102,
		EventName = "App.AssetPreParsed",
		Level = LogLevel.Debug,
		Message = "Asset {Path} pre-parsed in {ElapsedMs} ms")]
	private partial void LogPreParsed(string path, double elapsedMs);

	/// <summary>
	/// Creates a service that reads the repository at <paramref name="location"/> through an
	/// already-running <paramref name="catFile"/> and <paramref name="lfs"/> store.
	/// </summary>
	public AssetDiffService(
		RepositoryLocation location,
		CatFileSession catFile,
		LfsObjectStore lfs,
		FormatRegistry formats,
		ILogger<AssetDiffService> logger,
		ModelCache? cache = null)
	{
		ArgumentNullException.ThrowIfNull(location);
		ArgumentNullException.ThrowIfNull(catFile);
		ArgumentNullException.ThrowIfNull(lfs);
		ArgumentNullException.ThrowIfNull(formats);
		ArgumentNullException.ThrowIfNull(logger);

		_location = location;
		_catFile = catFile;
		_lfs = lfs;
		_formats = formats;
		_logger = logger;
		// Callers that don't pass a shared cache get a private one.
		_cache = cache ?? new ModelCache(1 << 28, NullLogger<ModelCache>.Instance, 2);
	}

	/// <summary>
	/// Diffs the asset's working copy (read from disk) against <c>HEAD</c>.
	/// </summary>
	/// <param name="headPath">The asset's path in the <c>HEAD</c> tree.</param>
	/// <param name="workPath">The asset's path in the working copy.</param>
	public Task<AssetDiffResult> DiffWorkingCopyAsync(string headPath, string workPath, CancellationToken cancellationToken) =>
		DiffWorkingCopyAsync("HEAD", headPath, workPath, cancellationToken);

	/// <summary>
	/// Diffs the asset's working copy (read from disk) against <paramref name="oldRevision"/>.
	/// </summary>
	public async Task<AssetDiffResult> DiffWorkingCopyAsync(string oldRevision, string headPath, string workPath, CancellationToken cancellationToken)
	{
		ArgumentException.ThrowIfNullOrEmpty(headPath);
		ArgumentException.ThrowIfNullOrEmpty(workPath);

		var oldSide = await ReadRevisionAsync(oldRevision, headPath, cancellationToken).ConfigureAwait(false);
		var newSide = await ReadWorkingCopyAsync(workPath, cancellationToken).ConfigureAwait(false);
		return await CompareAsync(oldSide, newSide, workPath, Texts.Get("App.AssetDiffService.1"), cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Diffs the asset between two revisions; a <c>null</c> <paramref name="oldRevision"/>
	/// means the asset didn't exist then, so everything in the new version reads as added.
	/// </summary>
	public async Task<AssetDiffResult> DiffRevisionsAsync(
		string? oldRevision,
		string oldPath,
		string newRevision,
		string newPath,
		CancellationToken cancellationToken)
	{
		ArgumentException.ThrowIfNullOrEmpty(oldPath);
		ArgumentException.ThrowIfNullOrEmpty(newRevision);
		ArgumentException.ThrowIfNullOrEmpty(newPath);

		// A null old revision skips the read entirely. The old side is then absent and everything
		// in the new version reads as added.
		var oldSide = oldRevision is null
			? Side.Absent
			: await ReadRevisionAsync(oldRevision, oldPath, cancellationToken).ConfigureAwait(false);
		var newSide = await ReadRevisionAsync(newRevision, newPath, cancellationToken).ConfigureAwait(false);
		return await CompareAsync(oldSide, newSide, newPath, Texts.Get("App.AssetDiffService.2"), cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Parses both of a working-copy asset's versions ahead of time, at background priority,
	/// so a diff about to be requested finds both parses already in <see cref="ModelCache"/>.
	/// Side resolution matches <see cref="DiffWorkingCopyAsync"/>: working copy against <c>HEAD</c>.
	/// A side that can't be read is skipped, not failed — the real diff will report it when asked.
	/// </summary>
	/// <param name="maxBytes">Oversize ceiling for each side.</param>
	/// <returns>
	/// Source bytes of the pair (0 when skipped).
	/// </returns>
	public async Task<long> PreParseWorkingCopyAsync(string headPath, string workPath, long maxBytes, CancellationToken cancellationToken)
	{
		ArgumentException.ThrowIfNullOrEmpty(headPath);
		ArgumentException.ThrowIfNullOrEmpty(workPath);

		// An unknown format makes pre-parsing pointless, so no repository read is made.
		var format = _formats.Find(workPath);
		if (format is null)
			return 0;

		// The same two reads DiffWorkingCopyAsync performs.
		var oldSide = await ReadRevisionAsync("HEAD", headPath, cancellationToken, maxBytes).ConfigureAwait(false);
		var newSide = await ReadWorkingCopyAsync(workPath, cancellationToken, maxBytes).ConfigureAwait(false);

		// The diff itself short-circuits on these sides without parsing; pre-parsing them buys no cache hit.
		if (oldSide.Problem is not null || newSide.Problem is not null
			|| (oldSide.IsAbsent && newSide.IsAbsent)
			|| (!oldSide.IsAbsent && !newSide.IsAbsent && oldSide.Content.Span.SequenceEqual(newSide.Content.Span)))
		{
			return 0;
		}

		var started = Stopwatch.GetTimestamp();
		var oldParse = ParseAsync(format, oldSide, workPath, ParsePriority.Background, cancellationToken);
		var newParse = ParseAsync(format, newSide, workPath, ParsePriority.Background, cancellationToken);
		// Results are discarded; only the cache entries matter. A parse failure is cached like any
		// other result and surfaces when the real diff asks.
		await Task.WhenAll(oldParse, newParse).ConfigureAwait(false);

		var elapsedMs = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
		LogPreParsed(workPath, elapsedMs);

		// The count includes only present sides. An absent side adds 0, so an added asset counts
		// its new bytes alone.
		return oldSide.Content.Length + newSide.Content.Length;
	}

	/// <returns>
	/// Whether <paramref name="path"/>'s extension names a structured format the service
	/// knows. No repository access — a pure lookup.
	/// </returns>
	public bool IsStructured(string path)
	{
		return _formats.Find(path) is not null;
	}

	/// <summary>
	/// Builds the resolved asset ready to save by running the same three-way merge the viewer
	/// shows (<see cref="MergeRevisionsAsync"/>) and writing the package through the asset's
	/// <see cref="IMergeWritingFormat"/>, from the raw ours/theirs bytes.
	/// </summary>
	public async Task<MergeWriteResult> BuildMergedFileAsync(
		string? baseRevision,
		string oursRevision,
		string theirsRevision,
		string path,
		IReadOnlyDictionary<string, MergeSide> resolutions,
		CancellationToken cancellationToken)
	{
		var merge = await MergeRevisionsAsync(baseRevision, oursRevision, theirsRevision, path, resolutions, cancellationToken).ConfigureAwait(false);
		// With no merged package, the result's message, then the merger's unmergeable reason, then
		// a generic text are tried in that order.
		if (merge.Merge?.Package is not { } merged)
			return MergeWriteResult.Refused(merge.Message ?? merge.Merge?.UnmergeableReason ?? Texts.Get("App.AssetDiffService.3"));
		// Any unresolved conflict blocks writing. The caller has to supply a resolution for each
		// one first.
		if (merge.Merge!.UnresolvedCount > 0)
			return MergeWriteResult.Refused(Texts.Format("App.AssetDiffService.4", merge.Merge.UnresolvedCount));
		if (_formats.Find(path) is not IMergeWritingFormat writer)
			return MergeWriteResult.Refused(Texts.Format("App.AssetDiffService.5", merge.FormatName));

		// The writer starts from the raw ours and theirs bytes, so both are read again here. A
		// repeat read that finds either side missing refuses the write.
		var ours = await ReadRevisionAsync(oursRevision, path, cancellationToken).ConfigureAwait(false);
		var theirs = await ReadRevisionAsync(theirsRevision, path, cancellationToken).ConfigureAwait(false);
		if (ours.IsAbsent || theirs.IsAbsent)
			return MergeWriteResult.Refused(Texts.Get("App.AssetDiffService.6"));
		// Writing runs on the thread pool and honors cancellation both before start and inside the
		// writer.
		return await Task.Run(() => writer.WriteMerged(ours.Content, theirs.Content, merged, cancellationToken), cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Three-way merges one binary asset across three revisions and reports the result for
	/// the merge UI. Each side is read from its committed revision. A side's failure (too large,
	/// LFS not downloaded, a read error) is the merge's inability to proceed, never a user
	/// conflict. The merge itself runs off the calling thread — on <c>Task.Run</c>, as the
	/// comparison's is.
	/// </summary>
	public async Task<AssetMergeResult> MergeRevisionsAsync(
		string? baseRevision,
		string? oursRevision,
		string theirsRevision,
		string path,
		IReadOnlyDictionary<string, MergeSide> resolutions,
		CancellationToken cancellationToken)
	{
		ArgumentException.ThrowIfNullOrEmpty(path);

		var format = _formats.Find(path);
		if (format is null)
			return AssetMergeResult.Without(AssetDiffStatus.Unsupported, Texts.Get("App.AssetDiffService.7"));

		var baseSide = baseRevision is null
			? Side.Absent
			: await ReadRevisionAsync(baseRevision, path, cancellationToken).ConfigureAwait(false);
		var ourSide = oursRevision is null
			? Side.Absent
			: await ReadRevisionAsync(oursRevision, path, cancellationToken).ConfigureAwait(false);
		var theirSide = await ReadRevisionAsync(theirsRevision, path, cancellationToken).ConfigureAwait(false);

		// The order base, ours, theirs is fixed. The merger takes parsed[0], parsed[1] and
		// parsed[2] in that order.
		var sides = new[] { baseSide, ourSide, theirSide };
		// The first side with a problem, in base, ours, theirs order, is the one reported.
		var problem = sides.Select(s => s.Problem).FirstOrDefault(p => p is not null);
		if (problem is not null)
			return AssetMergeResult.Without(problem.Status, problem.Message);

		// All three sides parse concurrently at current priority. Task.WhenAll keeps input order,
		// so the indexes stay aligned.
		var parsed = await Task.WhenAll(sides.Select(s => ParseAsync(format, s, path, ParsePriority.Current, cancellationToken))).ConfigureAwait(false);
		// Any parse that didn't succeed stops the merge. Only Unsupported is reported as such;
		// every other status is reported as Failed.
		var failed = parsed.FirstOrDefault(p => p.Status != FormatParseStatus.Parsed);
		if (failed is not null)
		{
			return AssetMergeResult.Without(
				failed.Status == FormatParseStatus.Unsupported ? AssetDiffStatus.Unsupported : AssetDiffStatus.Failed,
				failed.Reason);
		}

		// A new merger is built for each call, unlike the shared differs.
		var merger = new ThreeWayMerger(format.Categories);
		var merge = await Task.Run(() => merger.Merge(parsed[0].Package!, parsed[1].Package!, parsed[2].Package!, resolutions), cancellationToken).ConfigureAwait(false);

		return new AssetMergeResult
		{
			Status = AssetDiffStatus.Diffed,
			Merge = merge,
			FormatId = format.Id,
			FormatName = format.DisplayName,
			CanWrite = format is IMergeWritingFormat,
		};
	}

	private async Task<AssetDiffResult> CompareAsync(Side oldSide, Side newSide, string displayPath, string bothAbsentMessage, CancellationToken cancellationToken)
	{
		var started = Stopwatch.GetTimestamp();

		// The format is picked from the display path's extension, so both sides are parsed as that
		// format even when the old path differs.
		var format = _formats.Find(displayPath);
		if (format is null)
			return AssetDiffResult.Without(AssetDiffStatus.Unsupported, Texts.Get("App.AssetDiffService.7"));

		// The old side's problem wins when both sides have one. A problem side is returned as is,
		// and the format never sees it.
		if ((oldSide.Problem ?? newSide.Problem) is { } problem)
		{
			LogNotDiffed(displayPath, problem.Status);
			return problem;
		}

		// Both sides absent (say, a revision that never had the asset) is a diff the
		// differ's shared-export pairing can't express; name it rather than report a
		// bogus match.
		if (oldSide.IsAbsent && newSide.IsAbsent)
			return AssetDiffResult.Without(AssetDiffStatus.Failed, bothAbsentMessage);

		// Byte-identical content is a fast, unambiguous "no changes" — and the only safe
		// way to compare two empty files without a parser's judgment call.
		if (!oldSide.IsAbsent && !newSide.IsAbsent && oldSide.Content.Span.SequenceEqual(newSide.Content.Span))
			return new AssetDiffResult { Status = AssetDiffStatus.Diffed, Diff = new AssetDiff { Kind = DiffKind.Identical } };

		var result = await DiffAsync(format, oldSide, newSide, displayPath, cancellationToken).ConfigureAwait(false);

		var elapsedMs = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
		LogDiffed(displayPath, result.Status, result.Diff?.Kind, result.Diff?.Exports.Count ?? 0, elapsedMs);
		return result;
	}

	private async Task<AssetDiffResult> DiffAsync(IFileFormat format, Side oldSide, Side newSide, string path, CancellationToken cancellationToken)
	{
		// Parse both sides in parallel, each through the model cache.
		var oldParse = ParseAsync(format, oldSide, path, ParsePriority.Current, cancellationToken);
		var newParse = ParseAsync(format, newSide, path, ParsePriority.Current, cancellationToken);
		// Both parses are already running before either is awaited, so they overlap.
		var oldRead = await oldParse.ConfigureAwait(false);
		var newRead = await newParse.ConfigureAwait(false);

		// The old side's failure is reported first when both sides fail.
		foreach (var parsed in new[] { oldRead, newRead })
		{
			if (parsed.Status != FormatParseStatus.Parsed)
			{
				return AssetDiffResult.Without(
					parsed.Status == FormatParseStatus.Unsupported ? AssetDiffStatus.Unsupported : AssetDiffStatus.Failed,
					parsed.Reason);
			}
		}

		// One differ per format id is created lazily and reused by every later and concurrent diff
		// of that format.
		var differ = _differs.GetOrAdd(format.Id, _ => new AssetDiffer(format.Categories));
		// Differing runs on the thread pool so that a large package doesn't block the caller.
		var diff = await Task.Run(() => differ.Diff(oldRead.Package!, newRead.Package!), cancellationToken).ConfigureAwait(false);

		return new AssetDiffResult
		{
			Status = AssetDiffStatus.Diffed,
			Diff = diff,
			FormatId = format.Id,
			FormatName = format.DisplayName,
			Terms = format.Terms,
			OldFormat = oldRead.Package?.Format,
			NewFormat = newRead.Package?.Format,
		};
	}

	/// <summary>
	/// Parses one side's bytes through the model cache, keyed by that side's content identity
	/// and charged their size, at <paramref name="priority"/> — a comparison passes
	/// <see cref="ParsePriority.Current"/>, a pre-parse <see cref="ParsePriority.Background"/>.
	/// </summary>
	private Task<FormatParseResult> ParseAsync(IFileFormat format, Side side, string path, ParsePriority priority, CancellationToken cancellationToken)
	{
		// An absent side parses as an empty package. Everything on the other side then reads as
		// added or deleted, and the cache is never touched.
		if (side.IsAbsent)
			return Task.FromResult(FormatParseResult.Parsed(new AssetPackage()));

		// The cache is charged the byte length of the content, not the size of the parsed model.
		return _cache.GetOrParseAsync(
			new ModelCacheKey(format.Id, side.ContentId!),
			side.Content.Length,
			priority,
			token => format.ParseAsync(side.Content, path, token),
			cancellationToken);
	}

	/// <summary>
	/// Reads a revision's asset bytes via <c>cat-file --batch</c>, resolving Git LFS pointers
	/// from the local store; a missing object is surfaced as <see cref="Side.Absent"/>.
	/// </summary>
	/// <param name="maxBytes">
	/// Oversize ceiling; defaults to <see cref="MaxAssetBytes"/>.
	/// </param>
	private async Task<Side> ReadRevisionAsync(string revision, string path, CancellationToken cancellationToken, long maxBytes = MaxAssetBytes)
	{
		// A revision name longer than 12 characters, such as a 40-character hash, is cut to its
		// first 8 for messages. Shorter names like "HEAD" or a branch name are shown whole.
		var where = revision.Length > 12 ? revision[..8] : revision;
		// Git tree paths always use forward slashes, so a Windows-style path is normalized first.
		// The "revision:path" form names the blob at that path in that revision.
		var catFileResult = await _catFile.ReadAsync($"{revision}:{path.Replace('\\', '/')}", maxBytes, cancellationToken).ConfigureAwait(false);

		return catFileResult.Status switch
		{
			CatFileStatus.Found => await ResolveLfsAsync(catFileResult.Content, $"git:{catFileResult.ObjectId}", where, maxBytes, cancellationToken).ConfigureAwait(false),
			CatFileStatus.Missing => Side.Absent,
			CatFileStatus.TooLarge => Side.Fail(AssetDiffStatus.TooLarge, TooLargeMessage(catFileResult.Size)),
			_ => Side.Fail(AssetDiffStatus.Failed, Texts.Format("App.AssetDiffService.8", where, catFileResult.Status)),
		};
	}

	/// <summary>
	/// Reads the asset as it sits on disk in the working copy — working-tree bytes, not the
	/// index, so partially-staged work is shown as it actually is.
	/// </summary>
	/// <param name="maxBytes">
	/// Oversize ceiling; defaults to <see cref="MaxAssetBytes"/>.
	/// </param>
	private async Task<Side> ReadWorkingCopyAsync(string path, CancellationToken cancellationToken, long maxBytes = MaxAssetBytes)
	{
		var filePath = Path.Combine(_location.WorkTreeRoot, path);
		byte[] content;

		try
		{
			// FileShare.ReadWrite | Delete lets an editor keep writing, replacing or deleting the
			// file while it is read. The length is taken once, up front, and the read is for
			// exactly that many bytes.
			await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 81920, useAsync: true);
			// Refuse an oversize asset before buffering it.
			if (stream.Length > maxBytes)
				return Side.Fail(AssetDiffStatus.TooLarge, TooLargeMessage(stream.Length));

			content = new byte[stream.Length];
			await stream.ReadExactlyAsync(content, cancellationToken).ConfigureAwait(false);
		}
		catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
		{
			return Side.Absent;
		}

		// A working-copy file can be a Git LFS pointer too. The content identity hashes the
		// file's bytes here; it keys the model cache.
		var contentId = $"sha256:{Convert.ToHexStringLower(SHA256.HashData(content))}";
		return await ResolveLfsAsync(content, contentId, Texts.Get("App.AssetDiffService.9"), maxBytes, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Swaps a Git LFS pointer's bytes for the real content from the local object store, or
	/// reports what blocked it; non-pointer content comes back as-is.
	/// </summary>
	/// <param name="maxBytes">Oversize ceiling passed to the object store read.</param>
	private async Task<Side> ResolveLfsAsync(ReadOnlyMemory<byte> content, string contentId, string where, long maxBytes, CancellationToken cancellationToken)
	{
		// Content that doesn't parse as an LFS pointer is taken as the asset itself. This covers
		// both non-LFS files and binaries that merely live in an LFS repository.
		var pointer = LfsPointer.TryParse(content.Span);
		if (pointer is null)
			return Side.Present(content, contentId);

		var lfsResult = await _lfs.ReadAsync(pointer, maxBytes, cancellationToken).ConfigureAwait(false);
		return lfsResult.Status switch
		{
			LfsObjectStatus.Found => Side.Present(lfsResult.Content, contentId),
			LfsObjectStatus.NotDownloaded => Side.Fail(AssetDiffStatus.NotDownloaded, Texts.Format("App.AssetDiffService.10", where, pointer.Oid[..12])),
			LfsObjectStatus.TooLarge => Side.Fail(AssetDiffStatus.TooLarge, TooLargeMessage(pointer.Size)),
			_ => Side.Fail(AssetDiffStatus.Failed, Texts.Format("App.AssetDiffService.11", where)),
		};
	}

	/// <summary>
	/// Sizes are whole mebibytes, rounded down. For example, 600,000,000 bytes reports as 572
	/// against the 512 limit. The limit shown is always MaxAssetBytes, even when a caller passed a
	/// smaller maxBytes.
	/// </summary>
	private static string TooLargeMessage(long size) =>
		Texts.Format("App.AssetDiffService.12", size / (1024 * 1024), MaxAssetBytes / (1024 * 1024));

	/// <summary>
	/// One side of a comparison, already resolved to raw bytes: <see cref="Absent"/> when the
	/// asset isn't in the version (added or deleted on the other side), or a <see cref="Problem"/>
	/// that stops the diff before format dispatch (too large, LFS object not downloaded, a read
	/// error).
	/// </summary>
	private sealed record Side(ReadOnlyMemory<byte> Content, string? ContentId, bool IsAbsent, AssetDiffResult? Problem)
	{
		/// <summary>
		/// The side for an asset that isn't in the version under comparison.
		/// </summary>
		public static Side Absent { get; } = new(ReadOnlyMemory<byte>.Empty, null, true, null);

		/// <summary>
		/// A side whose content was resolved (LFS included), keyed by the blob OID for a
		/// revision or a byte hash for a working-copy file.
		/// </summary>
		public static Side Present(ReadOnlyMemory<byte> content, string contentId) => new(content, contentId, false, null);

		/// <summary>
		/// A side that can't be read, carrying the result the UI shows as the diff's reason.
		/// </summary>
		public static Side Fail(AssetDiffStatus status, string message) => new(ReadOnlyMemory<byte>.Empty, null, false, AssetDiffResult.Without(status, message));
	}
}
