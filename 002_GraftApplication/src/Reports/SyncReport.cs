namespace Graft.Application.Reports;

/// <summary>
///     Stable JSON envelope for <c>graft sync</c>. Consumed by agents
///     and editor integrations to act on the round-trip outcome without scraping interactive
///     text.
/// </summary>
/// <remarks>
///     The report mirrors the per-repo status word from <c>SyncReporter.PrintRepo</c> in
///     human-readable mode so the JSON and human scripts stay in lockstep — single source of
///     truth for what counts as <c>clean</c> / <c>conflicts</c> / <c>skipped</c> /
///     <c>pushed</c> / <c>error</c>. <c>Ahead</c> / <c>Behind</c> are echoed only when the
///     handler actually ran the count probe (i.e. <c>pushed</c> or <c>error</c>); short-circuits
///     (clean tree, skip-dirty, conflict) leave both fields <c>null</c> so consumers can
///     distinguish "not measured" from "measured zero".
/// </remarks>
/// <param name="SchemaVersion">Always <c>1</c>, co-versioned with the existing latest-only schemas.</param>
/// <param name="Command">Always <c>"sync"</c>.</param>
/// <param name="Status">
///     Wire value: <c>"clean"</c>, <c>"pushed"</c>, <c>"skipped"</c>, <c>"conflicts"</c>, or
///     <c>"error"</c>. Repos with no upstream configured count as <c>"skipped"</c> so a
///     downstream consumer sees a uniform "this submodule wasn't in scope" signal.
/// </param>
/// <param name="Branch">Local short branch name (e.g. <c>"main"</c>); <c>null</c> for detached HEAD.</param>
/// <param name="Upstream">Configured upstream's <c>%(upstream:short)</c> — typically <c>"origin/main"</c>; <c>null</c> when none.</param>
/// <param name="Ahead">Commit count of <c>upstream..HEAD</c> after the round-trip; <c>null</c> when the count probe was not run.</param>
/// <param name="Behind">Commit count of <c>HEAD..upstream</c> after the round-trip; <c>null</c> when the count probe was not run.</param>
/// <param name="Message">
///     Per-repo error or conflict text on failure paths. <c>null</c> on the success
///     and skip paths.
/// </param>
public sealed record SyncReport(
    int SchemaVersion,
    string Command,
    string Status,
    string? Branch,
    string? Upstream,
    int? Ahead,
    int? Behind,
    string? Message
);
