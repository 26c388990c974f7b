namespace Graft.Application.Reports;

/// <summary>
///     Stable JSON envelope for <c>graft tag --json</c>. Lives next to the rest of the per-command
///     reports under <c>Graft.Application.Reports</c>, follows the <see cref="BranchListReport" />
///     pattern, and the <see cref="TagDto" /> entries are sorted by <c>Name</c>
///     case-sensitive ordinal asc to match the underlying <c>IGitTagStore.ListAsync</c> ordering.
/// </summary>
/// <param name="SchemaVersion">Always <c>1</c>, co-versioned with the existing latest-only schemas.</param>
/// <param name="Command">Always <c>"tag"</c>.</param>
/// <param name="Action">
///     One of <c>"list"</c>, <c>"create"</c>, <c>"show"</c>, <c>"delete"</c> — voice-natural
///     action wire names.
/// </param>
/// <param name="Tags">Per-tag rows, sorted by <c>Name</c> case-sensitive ordinal asc.</param>
public sealed record TagListReport(
    int SchemaVersion,
    string Command,
    string Action,
    IReadOnlyList<TagDto> Tags
);

/// <summary>
///     Single resolved tag in its JSON-friendly wire shape. Mirrors
///     <c>GitTagInfo</c> 1-to-1; consumers can introspect <see cref="IsAnnotated" /> to decide
///     whether to read <see cref="TaggerName" /> / <see cref="TaggerDate" /> / <see cref="Message" />
///     or just <see cref="Target" />.
/// </summary>
/// <param name="Name">Short ref name (e.g. <c>"v1.0"</c>) — never the full <c>"refs/tags/v1.0"</c>.</param>
/// <param name="IsAnnotated">
///     <c>true</c> when the underlying <c>refs/tags/&lt;name&gt;</c> is an annotated tag object
///     (the <c>objecttype</c> slot resolves to <c>"tag"</c>), <c>false</c> when it is a
///     lightweight ref pointing directly at a commit.
/// </param>
/// <param name="Target">
///     For an annotated tag, the underlying commit's full 40-char SHA (the resolver dereferences
///     through the tag object); for a lightweight tag, this matches <c>git rev-parse
///     refs/tags/&lt;name&gt;</c>. Always non-empty.
/// </param>
/// <param name="Message">Annotation body verbatim. <c>null</c> for lightweight tags.</param>
/// <param name="TaggerName">Full <c>"Name &lt;Email&gt;"</c> chunk verbatim from the tagger header. <c>null</c> for lightweight tags.</param>
/// <param name="TaggerDate">Raw <c>&lt;unix-epoch&gt; &lt;±HHMM&gt;</c> timestamp verbatim. <c>null</c> for lightweight tags.</param>
public sealed record TagDto(
    string Name,
    bool IsAnnotated,
    string Target,
    string? Message,
    string? TaggerName,
    string? TaggerDate
);
