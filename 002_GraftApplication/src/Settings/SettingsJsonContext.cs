using System.Text.Json;
using System.Text.Json.Serialization;

namespace Graft.Application.Settings;

/// <summary>The settings file's JSON: camelCase names, enums as their names, indented for a reader.</summary>
[JsonSourceGenerationOptions(JsonSerializerDefaults.Web, WriteIndented = true, UseStringEnumConverter = true)]
[JsonSerializable(typeof(UserSettings))]
internal sealed partial class SettingsJsonContext : JsonSerializerContext
{
}
