namespace Graft.Application.Reports;

/// <summary>
/// One conflicted file in <c>graft.conflicts/v1</c> (schema is the DTO + versioning
/// contract). Mapped from <see cref="Graft.Core.Git.GitConflictEntry"/>, which carries the
/// unmerged-entry rows read from the Git index.
/// </summary>
/// <param name="Path">Posix path of the conflicted file relative to the repository root.</param>
/// <param name="Kind">Conflict shape (<see cref="Graft.Core.Git.GitConflictKind"/> as its stable
/// name, e.g. <c>"bothModified"</c>, <c>"addedByUs"</c>, <c>"deletedByThem"</c>, ...).</param>
/// <param name="Code">Porcelain <c>XY</c> conflict code as it appears in
/// <c>git status --porcelain</c> (e.g. <c>"UU"</c>, <c>"AA"</c>, <c>"DU"</c>).</param>
/// <param name="HasBase">True when the common-ancestor (stage-1) side is present.</param>
/// <param name="HasOurs">True when the ours (stage-2) side is present.</param>
/// <param name="HasTheirs">True when the theirs (stage-3) side is present.</param>
/// <param name="IsAsset">True when the caller classifies the conflicted path as a structured game asset; false for a
/// plain text conflict.</param>
public sealed record ConflictFileDto(string Path, string Kind, string Code, bool HasBase, bool HasOurs, bool HasTheirs, bool IsAsset);
