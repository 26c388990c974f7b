namespace Graft.Application.Reports;

/// <summary>
/// Hunk-aware single-file text diff (<c>graft.diff/v1</c>). Top-level <c>hunks</c> (non-null only for a
/// text diff with changes) carry the changed range plus every context line so the GUI can render an expandable hunk and, via
/// <c>oldLineNumber</c>/<c>newLineNumber</c>, address line ranges.
/// </summary>
/// <param name="SchemaVersion">Schema version; currently 1.</param>
/// <param name="Command">Command discriminator, e.g. <c>"diff"</c> or <c>"show"</c>.</param>
/// <param name="Path">Posix path of the changed file relative to the repository root.</param>
/// <param name="Type">Detected kind: <c>"asset"</c> for an asset diff, otherwise the view kind's stable name
/// (<c>"unchanged"</c> for a path without a view).</param>
/// <param name="Status">Operation status: <c>"ok"</c>, <c>"tooLarge"</c>, <c>"failed"</c>, or the asset diff status name.</param>
/// <param name="HasDifferences">True when the compared sides differ.</param>
/// <param name="Message">Optional human-focused note (never a substitute for a typed result).</param>
/// <param name="Asset">The asset diff DTO, non-null only for an asset diff that completed.</param>
/// <param name="Hunks">The text diff's hunk list with every context line, or null when there is no text hunk.</param>
public sealed record DiffReport(int SchemaVersion, string Command, string Path, string Type, string Status, bool HasDifferences, string? Message, AssetDiffDto? Asset, IReadOnlyList<HunkDto>? Hunks);
