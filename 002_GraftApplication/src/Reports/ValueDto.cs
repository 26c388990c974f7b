/*
 * Tagged JSON shape for property values: Kind names the variant and only the members that variant
 * fills are set, so the rest stay null and are left out when written. Items, Fields and Entries
 * nest further ValueDto records, so a value tree of any depth serializes as nested objects.
 */
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Graft.Application.Reports;

public sealed record ValueDto
{
    public required string Kind { get; init; }
    /// <summary>
    /// Holds a scalar as a JSON node; the mapper stores non-finite floats here as strings, not
    /// numbers.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public JsonNode? Value { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Reference { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public IReadOnlyList<string>? Names { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Type { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public IReadOnlyList<FieldDto>? Fields { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public IReadOnlyList<ValueDto>? Items { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public IReadOnlyList<MapEntryDto>? Entries { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public int? Bytes { get; init; }
}
