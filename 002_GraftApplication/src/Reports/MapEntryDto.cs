namespace Graft.Application.Reports;

/// <summary>One key and its value, for a map or set.</summary>
public sealed record MapEntryDto(ValueDto Key, ValueDto Value);
