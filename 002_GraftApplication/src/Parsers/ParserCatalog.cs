using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Graft.Application.Modules;
using Graft.Core.Formats.Plugins;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Graft.Application.Parsers;

/// <summary>
/// Reads the official parsers catalog and installs what it offers.
/// </summary>
/// <param name="http">The HTTP client.</param>
/// <param name="modules">The module host: installation lands where it finds extensions, and
/// makes that folder known before the next start.</param>
/// <param name="address">The catalog folder, with a trailing slash; what matters is not where
/// it is but that the signature answers for it.</param>
/// <param name="publicKeyPem">The key a catalog is signed with: the only thing that says a
/// server sends files rather than instructions to run.</param>
/// <param name="logger">The log.</param>
/// <remarks>
/// <para>
/// Three steps and then, optionally, the last one: fetch the index with its signature and
/// check the signature before the JSON is read; offer an entry only after re-checking its
/// declared size; download, re-check the size and then the SHA-256; unpack under a staging
/// folder, load the plugin there and check that it announces what the catalog said it did;
/// only then swap the folders.
/// </para>
/// <para>
/// The digest is in the signed index rather than fetched beside the archive: checking a
/// second URL authenticates nothing, since whatever signed the index could sign that too.
/// </para>
/// </remarks>
public sealed partial class ParserCatalog
{
    /// <summary>The well-known file name of the signed index, beside the archives.</summary>
    public const string IndexName = "index.json";

    // A catalog is a few kilobytes; archives are small analysis plugins. The ceilings keep a
    // server from making the application read or write without end.
    private const int MaxIndexBytes = 1024 * 1024;
    private const long MaxArchiveBytes = 512L * 1024 * 1024;
    /// <summary>What unpacking an archive may grow to: an archive is small by construction,
    /// and a zip is not (a few kilobytes can expand to exhaust the disk).</summary>
    private const long MaxUnpackedBytes = 2L * 1024 * 1024 * 1024;
    private const int MaxEntries = 20_000;

    private readonly HttpClient _http;
    private readonly ModuleHost _modules;
    private readonly Uri? _address;
    private readonly string? _publicKeyPem;
    private readonly ILogger<ParserCatalog> _logger;

    public ParserCatalog(
        HttpClient http,
        ModuleHost modules,
        Uri? address,
        string? publicKeyPem,
        ILogger<ParserCatalog> logger)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(modules);
        ArgumentNullException.ThrowIfNull(logger);
        _http = http;
        _modules = modules;
        // One slash at the end, whatever was passed: the building address is always
        // `{address}{IndexName}`, and a double separator is a URL nothing serves.
        _address = address is null ? null
            : address.AbsoluteUri.EndsWith('/') ? address : new Uri(address.AbsoluteUri + "/");
        // A blank key is folded to null so IsConfigured stays false instead of Verify throwing on
        // every fetch.
        _publicKeyPem = string.IsNullOrWhiteSpace(publicKeyPem) ? null : publicKeyPem;
        _logger = logger;
    }

    /// <summary>Whether a catalog may be read at all: both the address and the key.</summary>
    /// <remarks>
    /// Reading without the key is never allowed, even where a URL is known: a URL says where
    /// the bytes are, and says nothing about whether they are from whom they claim to be from.
    /// </remarks>
    public bool IsConfigured => _address is not null && _publicKeyPem is not null;

    /// <summary>
    /// What the official catalog offers right now.
    /// </summary>
    public async Task<ParserCatalogResult> FetchAsync(CancellationToken cancellationToken)
    {
        if (_address is null || _publicKeyPem is null)
        {
            return ParserCatalogResult.Fail(ParserCatalogStatus.NotConfigured);
        }

        // The index and its signature are read whole instead of streamed: both are verified to
        // the last byte before anything looks at their content, and both are a few kilobytes.
        byte[] index;
        string signature;
        try
        {
            index = await ReadSmallAsync(new Uri(_address, IndexName), cancellationToken)
                .ConfigureAwait(false);
            // Base64 is pure ASCII, so any byte outside it becomes '?' and the signature then
            // fails to decode rather than passing.
            signature = System.Text.Encoding.ASCII.GetString(
                await ReadSmallAsync(new Uri(_address, IndexName + ".sig"), cancellationToken)
                    .ConfigureAwait(false));
        }
        catch (Exception error) when (
            error is HttpRequestException or InvalidDataException or TaskCanceledException
            && !cancellationToken.IsCancellationRequested)
        {
            // Only the exception type name is logged, never the message, so server-supplied text
            // does not reach the log.
            LogUnreachable(error.GetType().Name);
            return ParserCatalogResult.Fail(ParserCatalogStatus.Unreachable);
        }

        // Verification runs before any JSON is looked at, so the parser only ever sees bytes the
        // key signed.
        if (!CatalogSignature.Verify(index, signature, _publicKeyPem))
        {
            // Nothing is shown; nothing is downloaded. A catalog that does not authenticate
            // is ignored completely, which is the whole point of fetching it at all.
            LogBadSignature();
            return ParserCatalogResult.Fail(ParserCatalogStatus.BadSignature);
        }

        // The bytes that were verified are the ones that are read: reparsing the bytes
        // received rather than the string built from them, so the two cannot differ.
        return Parse(index, _address);
    }

    /// <summary>Downloads, verifies and installs one entry of the catalog.</summary>
    /// <remarks>
    /// <see cref="ParserCatalogStatus.Succeeded"/> is returned only after the new plugin has
    /// been loaded and checked; an installation that did not end there left nothing in the
    /// folder it read, and says so instead of pretending otherwise.
    /// </remarks>
    public async Task<ParserCatalogStatus> InstallAsync(ParserCatalogEntry entry, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(entry);
        if (!IsConfigured)
        {
            return ParserCatalogStatus.NotConfigured;
        }

        string official = _modules.OfficialFolder;
        // The staging folder sits inside the official folder so the final Directory.Move stays on
        // the same volume and is a rename, not a copy.
        string staging = Path.Combine(official, ".staging-" + Guid.NewGuid().ToString("N"));
        // Each install gets its own temporary archive name, so two installs at once never share a
        // file.
        string archive = Path.Combine(Path.GetTempPath(), "graft-parser-" + Guid.NewGuid().ToString("N") + ".zip");

        try
        {
            ParserCatalogStatus download = await DownloadAsync(entry, archive, cancellationToken)
                .ConfigureAwait(false);
            if (download != ParserCatalogStatus.Succeeded)
            {
                return download;
            }

            Directory.CreateDirectory(staging);
            // A partly unpacked staging folder is removed by the finally block below, whatever
            // Unpack stopped on.
            if (!Unpack(archive, staging))
            {
                return ParserCatalogStatus.Invalid;
            }

            // Before the folder swaps: the new one is what is loaded from here on, and a
            // plugin that announces a different identity is a packaging mistake, not an
            // event.
            (ExternalParserFormat? plugin, string? why) = PluginLoader.LoadOne(
                staging, ParserOrigin.Official, NullLoggerFactory.Instance);
            // The comparison is ordinal: an id differing only in case counts as a mismatch.
            if (plugin is null || !string.Equals(plugin.Id, entry.Id, StringComparison.Ordinal))
            {
                LogInvalid(entry.Id, why ?? "id mismatch");
                return ParserCatalogStatus.Invalid;
            }

            // The target folder name is the catalog id, which Parse restricted to letters, digits,
            // '-', '.' and '_' and no leading dot, so it cannot climb out of the official folder.
            Replace(staging, Path.Combine(official, entry.Id));
            LogInstalled(entry.Id, entry.Version);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            LogWriteFailed(entry.Id, error.GetType().Name);
            return ParserCatalogStatus.WriteFailed;
        }
        finally
        {
            // These run on every path, success included: after Replace the staging folder no
            // longer exists and the delete is a no-op.
            TryDelete(archive);
            TryDeleteFolder(staging);
        }

        // Reload happens only once the swap has completed; every early return above leaves the
        // host untouched.
        _modules.Reload();
        return ParserCatalogStatus.Succeeded;
    }

    /// <summary>
    /// The entries of an index, already authenticated: what <see cref="FetchAsync"/> builds
    /// from a verified catalog and what is tested directly.
    /// </summary>
    /// <remarks>
    /// An entry that does not check out rejects the whole catalog, as does a document of the
    /// wrong shape.
    /// </remarks>
    public static ParserCatalogResult Parse(ReadOnlySpan<byte> json, Uri baseAddress)
    {
        ArgumentNullException.ThrowIfNull(baseAddress);
        try
        {
            // Trailing commas and comments are accepted: the rules only loosen formatting, and the
            // bytes were already authenticated.
            var reader = new Utf8JsonReader(
                json, new JsonReaderOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            using JsonDocument document = JsonDocument.ParseValue(ref reader);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("parsers", out JsonElement parsers)
                || parsers.ValueKind != JsonValueKind.Array)
            {
                return ParserCatalogResult.Fail(ParserCatalogStatus.Invalid);
            }

            var entries = new List<ParserCatalogEntry>();
            foreach (JsonElement item in parsers.EnumerateArray())
            {
                string? id = Text(item, "id");
                string? url = Text(item, "url");
                // Lower-cased so the comparison with Convert.ToHexStringLower is exact whatever
                // case the publisher wrote.
                string? hash = Text(item, "sha256")?.ToLowerInvariant();
                // The leading-dot ban keeps an id from naming "." or "..", or from colliding with
                // the ".staging-" and ".old-" folders.
                if (id is null || id.Length > 64 || !id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_') || id.StartsWith('.')
                    || url is null || hash is null || hash.Length != 64 || !hash.All(char.IsAsciiHexDigit)
                    || !item.TryGetProperty("size", out JsonElement sizeElement) || !sizeElement.TryGetInt64(out long size)
                    || size <= 0 || size > MaxArchiveBytes)
                {
                    return ParserCatalogResult.Fail(ParserCatalogStatus.Invalid);
                }

                // The address is resolved against the one the catalog was read from, and its
                // scheme checked as well: a catalog says where its files are, it must not be
                // able to send the application anywhere a file is served.
                if (!Uri.TryCreate(baseAddress, url, out Uri? address)
                    || (address.Scheme != Uri.UriSchemeHttps && address.Scheme != baseAddress.Scheme))
                {
                    return ParserCatalogResult.Fail(ParserCatalogStatus.Invalid);
                }

                List<string> extensions = item.TryGetProperty("extensions", out JsonElement values)
                    && values.ValueKind == JsonValueKind.Array
                    ? values.EnumerateArray().Select(e => e.GetString() ?? string.Empty).Where(e => e.Length > 0).ToList()
                    : [];

                entries.Add(new ParserCatalogEntry(
                    id,
                    Text(item, "name") ?? id,
                    Text(item, "version") ?? "0",
                    Text(item, "description"),
                    extensions,
                    address,
                    hash,
                    size));
            }

            return new ParserCatalogResult(ParserCatalogStatus.Succeeded, entries);
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException)
        {
            // InvalidOperationException comes from GetString on a non-string element, so it too
            // means a catalog of the wrong shape.
            return ParserCatalogResult.Fail(ParserCatalogStatus.Invalid);
        }
    }

    private static string? Text(JsonElement element, string name) =>
        element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    private async Task<byte[]> ReadSmallAsync(Uri address, CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await _http
            .GetAsync(address, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        await using Stream stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[16 * 1024];
        int read;
        // Whatever the server declares, reading stops at the ceiling.
        while ((read = await stream.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) > 0)
        {
            // Checked before writing, so the buffer never holds more than 1 MiB: a 1 MiB + 1 byte
            // body throws on the chunk that crosses it.
            if (buffer.Length + read > MaxIndexBytes)
            {
                throw new InvalidDataException("catalog file too large");
            }

            buffer.Write(chunk, 0, read);
        }

        return buffer.ToArray();
    }

    private async Task<ParserCatalogStatus> DownloadAsync(ParserCatalogEntry entry, string target, CancellationToken cancellationToken)
    {
        try
        {
            using HttpResponseMessage response = await _http
                .GetAsync(entry.Url, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            response.EnsureSuccessStatusCode();

            await using Stream source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            // File.Create truncates an existing file; the name is fresh per install, so it only
            // ever creates one.
            await using FileStream file = File.Create(target);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var chunk = new byte[80 * 1024];
            long total = 0;
            int read;
            while ((read = await source.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) > 0)
            {
                total += read;
                // Stopped as soon as it overshoots: a body larger than the catalog declared is
                // never fully read.
                if (total > entry.Size)
                {
                    LogCorrupted(entry.Id);
                    // The partly written archive is deleted by InstallAsync's finally block.
                    return ParserCatalogStatus.Corrupted;
                }

                hash.AppendData(chunk, 0, read);
                await file.WriteAsync(chunk.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            }

            // Both are needed: a short body can stop early with no overshoot, and a body of the
            // right length can still differ in content.
            if (total != entry.Size || Convert.ToHexStringLower(hash.GetHashAndReset()) != entry.Sha256)
            {
                // What was read is discarded: the folder is only ever a file that checked out.
                LogCorrupted(entry.Id);
                return ParserCatalogStatus.Corrupted;
            }

            return ParserCatalogStatus.Succeeded;
        }
        catch (Exception error) when (
            error is HttpRequestException or TaskCanceledException
            && !cancellationToken.IsCancellationRequested)
        {
            LogUnreachable(error.GetType().Name);
            return ParserCatalogStatus.Unreachable;
        }
    }

    private static bool Unpack(string archive, string folder)
    {
        try
        {
            using ZipArchive zip = ZipFile.OpenRead(archive);
            if (zip.Entries.Count > MaxEntries)
            {
                return false;
            }

            // What was read is untrusted even after its hash checks out: a signed archive and a
            // safe one are not the same property, and an entry outside the folder is rejected
            // whatever else it contains.
            string root = Path.GetFullPath(folder) + Path.DirectorySeparatorChar;
            long unpacked = 0;
            foreach (ZipArchiveEntry entry in zip.Entries)
            {
                // GetFullPath collapses "..", and an absolute entry name makes Combine drop the
                // folder, so both end up outside root and are rejected.
                string destination = Path.GetFullPath(Path.Combine(folder, entry.FullName));
                if (!destination.StartsWith(root, StringComparison.Ordinal))
                {
                    return false;
                }

                if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\'))
                {
                    Directory.CreateDirectory(destination);
                    continue;
                }

                // Counted from what the header declares.
                unpacked += entry.Length;
                if (unpacked > MaxUnpackedBytes)
                {
                    return false;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                // overwrite: false makes a duplicate entry name throw IOException, which
                // InstallAsync reports as WriteFailed.
                entry.ExtractToFile(destination, overwrite: false);
            }

            return true;
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }

    /// <summary>
    /// Moves the staged folder into place, keeping the previous one until it is clear the new
    /// one arrived: a failure between the two calls leaves a copy on disk, never none.
    /// </summary>
    private static void Replace(string staging, string target)
    {
        string parked = Path.Combine(Path.GetDirectoryName(target)!, ".old-" + Guid.NewGuid().ToString("N"));
        if (Directory.Exists(target))
        {
            // If the second move fails, the previous version stays under the ".old-" name rather
            // than being lost.
            Directory.Move(target, parked);
        }

        Directory.Move(staging, target);
        TryDeleteFolder(parked);
    }

    /// <summary>
    /// A staged file that will not delete leaves clutter, nothing more: staging names are
    /// unique.
    /// </summary>
    private static void TryDelete(string file)
    {
        try
        {
            File.Delete(file);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static void TryDeleteFolder(string folder)
    {
        try
        {
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, recursive: true);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
    }

    [LoggerMessage(EventId = 9030, EventName = "Parsers.CatalogUnreachable", Level = LogLevel.Warning, Message = "Parser catalog unreachable: {Reason}")]
    private partial void LogUnreachable(string reason);

    [LoggerMessage(EventId = 9031, EventName = "Parsers.CatalogBadSignature", Level = LogLevel.Warning, Message = "Parser catalog signature does not verify; catalog ignored")]
    private partial void LogBadSignature();

    [LoggerMessage(EventId = 9032, EventName = "Parsers.Installed", Level = LogLevel.Information, Message = "Official parser {ParserId} {Version} installed")]
    private partial void LogInstalled(string parserId, string version);

    [LoggerMessage(EventId = 9033, EventName = "Parsers.ArchiveRejected", Level = LogLevel.Warning, Message = "Archive of parser {ParserId} rejected: size or hash differs")]
    private partial void LogCorrupted(string parserId);

    [LoggerMessage(EventId = 9034, EventName = "Parsers.ArchiveInvalid", Level = LogLevel.Warning, Message = "Archive of parser {ParserId} is invalid: {Reason}")]
    private partial void LogInvalid(string parserId, string reason);

    [LoggerMessage(EventId = 9035, EventName = "Parsers.InstallWriteFailed", Level = LogLevel.Warning, Message = "Parser {ParserId} could not be written: {Reason}")]
    private partial void LogWriteFailed(string parserId, string reason);
}
