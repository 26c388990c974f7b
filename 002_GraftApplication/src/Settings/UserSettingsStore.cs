using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Graft.Application.Settings;

/// <summary>
/// Persists <see cref="UserSettings"/> as JSON in the settings directory.
/// Reads are cached against the file's timestamp and length so the poll that
/// watches for changes is a stat call, not a read and a parse.
/// </summary>
public sealed partial class UserSettingsStore
{
    private const string FileName = "settings.json";

    private readonly ILogger<UserSettingsStore> _logger;

    private UserSettings? _cached;

    private FileFingerprint? _cachedFingerprint;

    private readonly Lock _gate = new();

    public UserSettingsStore(string directory, ILogger<UserSettingsStore> logger)
    {
        FilePath = Path.Combine(directory, FileName);
        _logger = logger;
    }

    /// <summary>
    /// The directory settings are kept in. This is the one place that knows it,
    /// so every surface reads and writes the same file.
    /// </summary>
    public static string DefaultDirectory => AppDataDirectory.Current;

    /// <summary>
    /// The file this store reads and writes, for pointing diagnostics at it.
    /// </summary>
    public string FilePath { get; }

    /// <summary>
    /// Loads the stored settings.
    /// A missing or corrupt file yields the defaults rather than an error, so a
    /// fresh install and a damaged one start the same way. The result is cached
    /// and handed back unchanged while the file on disk stays the same size and
    /// timestamp, which is what keeps the poll that watches for changes cheap.
    /// </summary>
    public UserSettings Load()
    {
        // Callers on other threads share the cache and the file, so load runs under the same gate
        // as save and update.
        using var _ = _gate.EnterScope();
        return LoadCore();
    }

    private UserSettings LoadCore()
    {
        // The stat comes before the read, so a write landing between them leaves a fingerprint
        // that no longer matches and the next load reads again.
        var fingerprint = TryGetFingerprint();
        if (fingerprint is not null && fingerprint == _cachedFingerprint &&
            _cached is not null)
            return _cached;

        // The old cache is dropped before reading, so a failed read can never leave a stale copy
        // paired with a new fingerprint.
        _cached = null;
        _cachedFingerprint = null;

        // Legacy flat fields become the main workspace, then the view is kept
        // consistent with it. A file already in the new shape is untouched.
        var settings = (ReadFile() ?? new UserSettings()).MigrateToWorkspaces().WithLegacyView();

        // With no fingerprint, as for a missing or unstattable file, nothing is cached and every
        // load goes back to disk.
        if (fingerprint is not null)
        {
            _cached = settings;
            _cachedFingerprint = fingerprint;
        }

        return settings;
    }

    private UserSettings? ReadFile()
    {
        string json;
        try
        {
            json = File.ReadAllText(FilePath);
        }
        catch (Exception exception) when (exception is
            FileNotFoundException or DirectoryNotFoundException)
        {
            LogFileMissing(FilePath);
            return null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            LogFileUnreadable(FilePath, exception);
            return null;
        }

        try
        {
            var loaded = JsonSerializer.Deserialize(json, SettingsJsonContext.Default.UserSettings);
            // A file holding only the JSON literal null deserializes without throwing, so it is
            // treated as corrupt like malformed JSON.
            if (loaded is null)
            {
                LogFileCorrupt(FilePath, exception: null);
                return null;
            }

            LogLoaded(FilePath);
            return loaded;
        }
        catch (JsonException exception)
        {
            LogFileCorrupt(FilePath, exception);
            return null;
        }
    }

    /// <summary>
    /// The part of the file an edit can change, taken before reading it so a
    /// write that lands between the stat and the read leaves a fingerprint that
    /// no longer matches, and the next load reads the file again.
    /// </summary>
    private FileFingerprint? TryGetFingerprint()
    {
        try
        {
            var info = new FileInfo(FilePath);
            return info.Exists ? new FileFingerprint(info.Length, info.LastWriteTimeUtc) : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Writes the settings, replacing the file in one step so a crash mid-write
    /// can never leave it half written.
    /// </summary>
    public void Save(UserSettings settings)
    {
        // Logging happens after the gate is released, so the lock is held only for the write
        // itself.
        using (_gate.EnterScope())
            SaveCore(settings);

        LogSaved(FilePath);
    }

    /// <summary>
    /// Makes a settings change as one load-edit-save against the file, then
    /// hands back what was saved.
    /// The app and CLI are separate processes that can write the same file,
    /// so an edit must apply on top of what is on disk now, not to a snapshot
    /// taken earlier that would quietly drop the other process's change.
    /// Within a process <see cref="_gate"/> covers this the same way.
    /// </summary>
    public UserSettings Update(Func<UserSettings, UserSettings> change)
    {
        ArgumentNullException.ThrowIfNull(change);

        UserSettings saved;
        // Load, edit and save all run under one hold of the gate, so no other thread in this
        // process can save between the read and the write.
        using (_gate.EnterScope())
        {
            var current = LoadCore();
            // The delegate runs while the gate is held, so it must not call back into this store
            // or the thread deadlocks.
            saved = change(current);
            SaveCore(saved);
        }

        LogSaved(FilePath);
        return saved;
    }

    private void SaveCore(UserSettings settings)
    {
        var directory = Path.GetDirectoryName(FilePath)!;
        // The directory may not exist on first run, and creating one that already exists does
        // nothing.
        Directory.CreateDirectory(directory);

        // Whatever shape the caller handed over, the file is written with the
        // two stored consistently and the main workspace populated from the view.
        var toSave = settings.MigrateToWorkspaces().WithLegacyView();

        // One file per write, so two processes saving at once cannot replace
        // each other's file before it has finished.
        var temp = Path.Combine(directory, $"{FileName}.{Guid.NewGuid():N}.tmp");
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(toSave.ForStorage(),
                SettingsJsonContext.Default.UserSettings));
            // The replace step, so readers see either the old file or the new one in full.
            File.Move(temp, FilePath, overwrite: true);
        }
        catch
        {
            // Removes the leftover temp file on failure before rethrowing, so failed saves do not
            // pile up temp files in the settings directory.
            File.Delete(temp);
            throw;
        }

        // Stat the new file so what was written is cached against the file as
        // it is on disk now. A failed stat just means the next read goes to disk.
        _cachedFingerprint = TryGetFingerprint();
        // The cache holds the normalised settings rather than the stored form, matching what a
        // fresh load would produce after migration.
        _cached = _cachedFingerprint is null ? null : toSave;
    }

    [LoggerMessage(EventId = 6000, EventName = "App.SettingsFileMissing", Level = LogLevel.Warning,
        Message = "Settings file {Path} not found, using defaults")]
    private partial void LogFileMissing(string path);

    [LoggerMessage(EventId = 6001, EventName = "App.SettingsFileCorrupt", Level = LogLevel.Warning,
        Message = "Settings file {Path} is corrupt, using defaults")]
    private partial void LogFileCorrupt(string path, Exception? exception);

    [LoggerMessage(EventId = 6002, EventName = "App.SettingsFileUnreadable", Level = LogLevel.Warning,
        Message = "Settings file {Path} cannot be read, using defaults")]
    private partial void LogFileUnreadable(string path, Exception exception);

    [LoggerMessage(EventId = 6003, EventName = "App.SettingsLoaded", Level = LogLevel.Debug,
        Message = "Settings loaded from {Path}")]
    private partial void LogLoaded(string path);

    [LoggerMessage(EventId = 6004, EventName = "App.SettingsSaved", Level = LogLevel.Debug,
        Message = "Settings saved to {Path}")]
    private partial void LogSaved(string path);

    /// <summary>
    /// The part of a file the store may serve from its cache. An edit from
    /// another process moves one of these, so the next read goes to disk
    /// rather than serving a stale copy.
    /// </summary>
    private readonly record struct FileFingerprint(long Length, DateTime LastWriteTimeUtc);
}
