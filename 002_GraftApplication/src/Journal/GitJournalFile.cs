using System.Text;
using System.Text.Json;

namespace Graft.Application.Journal;

/// <summary>
/// The git journal's place in the app's data folder: a JSON Lines file, one
/// <see cref="GitJournalEntry"/> per line, appended as each command is recorded. JSON Lines is
/// append-only, greppable, and no second format to invent.
/// <para>
/// <b>Thread-safe:</b> the append is what must not interleave, so it runs under a lock.
/// </para>
/// <para>
/// <b>Retention.</b> The file rolls at the size cap (<see cref="DefaultMaxBytes"/> by default) into
/// numbered archives (<c>git-journal.1.jsonl</c> …, <see cref="DefaultRetainedFiles"/> by default),
/// so a long-lived install settles at about <c>(retained files + 1) x max bytes</c> rather than
/// growing until the disk complains. An entry longer than the cap still gets written (size-checked
/// before, not truncated): dropping part of a line would make it unparseable.
/// </para>
/// <para>
/// <b>I/O failures stay non-fatal</b>: the journal is a convenience, and a journal that cannot be
/// written must never take a command down. The failure is logged and otherwise swallowed.
/// </para>
/// </summary>
public sealed partial class GitJournalFile
{
    /// <summary>The live file's name; archives are this name with <c>.1</c>…<c>.N</c> inserted.</summary>
    public const string FileName = "git-journal.jsonl";

    /// <summary>
    /// Roll-over size per file. 4 MB at ~240 bytes per line is around 17,000 entries per file;
    /// with <see cref="DefaultRetainedFiles"/> archives the on-disk total settles near 25 MB.
    /// </summary>
    public const long DefaultMaxBytes = 4L * 1024 * 1024;

    /// <summary>
    /// Archives kept beyond the live file; rotation overwrites the oldest, so with 5 the files are
    /// .1 through .5.
    /// </summary>
    public const int DefaultRetainedFiles = 5;

    /// <summary>
    /// No byte-order mark: each append would otherwise insert one mid-file, and the byte count
    /// below would disagree with what lands on disk.
    /// </summary>
    private static readonly UTF8Encoding _utf8 = new(encoderShouldEmitUTF8Identifier: false);

    // Web casing for the wire format.
    private static readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web);

    private readonly string _directory;
    private readonly long _maxBytes;
    private readonly int _retainedFiles;
    private readonly Microsoft.Extensions.Logging.ILogger _logger;

    /// <summary>
    /// Guards both the append and the byte count, so two callers cannot both decide to rotate or
    /// both skip it.
    /// </summary>
    private readonly Lock _lock = new();

    /// <summary>Bytes written to the current file; the initial value includes an existing file.</summary>
    private long _bytes;

    /// <summary>
    /// <paramref name="directory"/> is the already resolved app data directory: this type does not
    /// resolve the location itself.
    /// </summary>
    public GitJournalFile(
        string directory,
        Microsoft.Extensions.Logging.ILogger<GitJournalFile> logger,
        long maxBytes = DefaultMaxBytes,
        int retainedFiles = DefaultRetainedFiles)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxBytes);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(retainedFiles);

        _directory = directory;
        _logger = logger;
        _maxBytes = maxBytes;
        _retainedFiles = retainedFiles;

        // Seeds the count from an existing file so a restart still rolls at the cap; if the size
        // cannot be read it starts at zero and the file may grow past the cap once.
        _bytes = CurrentBytes();
    }

    /// <summary>The live file's full path, for diagnostics and tests.</summary>
    public string FilePath => Path.Combine(_directory, FileName);

    /// <summary>
    /// Appends one entry, rolling the files over first if it would overflow the cap. A write that
    /// fails is logged and otherwise swallowed: see the class remarks.
    /// </summary>
    public void Append(GitJournalEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);

        // Serialized outside the lock to keep the locked section to file work; the newline makes
        // the entry its own JSON Lines record.
        var payload = JsonSerializer.Serialize(entry, _json) + '\n';
        var payloadBytes = _utf8.GetByteCount(payload);

        using var scope = _lock.EnterScope();
        try
        {
            // Recreated on every append so a data folder removed while the app runs is restored
            // rather than failing each write.
            Directory.CreateDirectory(_directory);

            // Rolling over *before* the entry that would cross the line means archives end at a
            // whole-entry boundary, so reading them line by line never meets a torn JSON object.
            if (_bytes > 0 && _bytes + payloadBytes > _maxBytes)
            {
                Rotate();
            }

            File.AppendAllText(FilePath, payload, _utf8);
            // Counted only after the write returns; a failed append leaves the count unchanged.
            _bytes += payloadBytes;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            LogWriteFailed(exception, FilePath);
        }
    }

    /// <summary>
    /// Shifts the archives up one slot - <c>.{N-1}</c> becomes <c>.N</c>, overwriting the oldest -
    /// then moves the live file down to <c>.1</c>.
    /// </summary>
    private void Rotate()
    {
        // Runs from the highest slot down so each archive moves into a slot already vacated: with
        // 5 retained, .4 goes to .5 first, then .3 to .4, down to .1 to .2.
        for (var number = _retainedFiles - 1; number >= 1; number--)
        {
            Move(NumberedPath(number), NumberedPath(number + 1));
        }

        Move(FilePath, NumberedPath(1));

        // The live file is gone, so the next append starts counting from zero.
        _bytes = 0;
    }

    private static void Move(string from, string to)
    {
        // Missing slots are normal while fewer archives exist than retained, so they are skipped
        // rather than treated as failures.
        if (File.Exists(from))
        {
            File.Move(from, to, overwrite: true);
        }
    }

    private string NumberedPath(int number) => Path.Combine(_directory, $"git-journal.{number}.jsonl");

    private long CurrentBytes()
    {
        try
        {
            var file = new FileInfo(FilePath);
            return file.Exists ? file.Length : 0;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // A failed size read shares the write-failure event; the constructor never throws on
            // I/O.
            LogWriteFailed(exception, FilePath);
            return 0;
        }
    }

    [Microsoft.Extensions.Logging.LoggerMessage(
        EventId = 6840,
        EventName = "App.JournalWriteFailed",
        Level = Microsoft.Extensions.Logging.LogLevel.Warning,
        Message = "The git journal file {Path} cannot be written; entries are kept in memory only")]
    private partial void LogWriteFailed(Exception exception, string path);
}
