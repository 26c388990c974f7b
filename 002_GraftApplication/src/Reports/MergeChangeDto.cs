namespace Graft.Application.Reports;

/// <summary>One changed file in a merge preview.</summary>
public sealed record MergeChangeDto(string Path, string Source, bool BothSides);
