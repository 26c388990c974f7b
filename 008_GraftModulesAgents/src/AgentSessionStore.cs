using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Linq;
using Microsoft.Extensions.Logging;
using LogLevel = Microsoft.Extensions.Logging.LogLevel;

namespace Graft.Modules.Agents;

/// <summary>
/// Reads and writes the set of agent sessions to agents.json in the given data directory.
/// </summary>
public sealed partial class AgentSessionStore
{
    public const string FileName = "agents.json";

    private readonly ILogger<AgentSessionStore> _logger;

    public AgentSessionStore(string dataDirectory, ILogger<AgentSessionStore> logger)
    {
        ArgumentException.ThrowIfNullOrEmpty(dataDirectory);
        ArgumentNullException.ThrowIfNull(logger);
        FilePath = Path.Combine(dataDirectory, FileName);
        _logger = logger;
    }

    public string FilePath { get; }

    /// <summary>Reads the persisted sessions; an absent or unreadable file yields an empty list.</summary>
    public IReadOnlyList<AgentSession> Load()
    {
        try
        {
            if (!File.Exists(FilePath))
                return [];
            var json = File.ReadAllText(FilePath);
            // A file holding the JSON literal null deserializes to null, which also becomes an
            // empty list.
            return JsonSerializer.Deserialize(json, AgentJsonContext.Default.ListAgentSession) ?? [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            LogUnreadable(FilePath, ex);
            return [];
        }
    }

    /// <summary>Persists the sessions by writing a sibling .tmp file and renaming it over the target, so a
    /// failure mid-write leaves the previous file intact.</summary>
    /// <returns>True on success; false when the file could not be written, in which case the failure is
    /// logged and the in-memory registry carries on.</returns>
    public bool Save(IReadOnlyList<AgentSession> sessions)
    {
        ArgumentNullException.ThrowIfNull(sessions);
        try
        {
            // Path.GetDirectoryName cannot be null here because the constructor always combines a
            // non-empty directory with the file name.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var temp = FilePath + ".tmp";
            // A leftover .tmp from an earlier failed save is simply overwritten here.
            File.WriteAllText(temp, JsonSerializer.Serialize(sessions.ToList(), AgentJsonContext.Default.ListAgentSession));
            // Replacing in one move means readers see either the old file or the new one, never a
            // half-written file; if the write before it throws, the old file is untouched.
            File.Move(temp, FilePath, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LogUnwritable(FilePath, ex);
            return false;
        }
    }

    /// <summary>
    /// Event ids 9100 and 9101 pair the read and write failures so logs can filter them together.
    /// </summary>
    [LoggerMessage(EventId = 9100, EventName = "Agents.StoreUnreadable", Level = LogLevel.Warning,
        Message = "Agent sessions file {Path} cannot be read, starting without sessions")]
    private partial void LogUnreadable(string path, Exception exception);

    [LoggerMessage(EventId = 9101, EventName = "Agents.StoreUnwritable", Level = LogLevel.Warning,
        Message = "Agent sessions file {Path} cannot be written")]
    private partial void LogUnwritable(string path, Exception exception);

    [JsonSourceGenerationOptions(WriteIndented = true)]
    [JsonSerializable(typeof(List<AgentSession>))]
    private sealed partial class AgentJsonContext : JsonSerializerContext;
}
