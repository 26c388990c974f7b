namespace Graft.Application.Reports;

/// <summary>
///     Stable JSON envelope for both the local-branch (<c>switch --json</c>) and remote-branch
///     (<c>switch --json --remote</c>) outcomes. The same record covers every <c>IsRemote</c>
///     status since the fields overlap.
/// </summary>
/// <param name="SchemaVersion">Always <c>1</c>, co-versioned with the existing latest-only schemas.</param>
/// <param name="Command">Always <c>"switch"</c>.</param>
/// <param name="Name">The local branch name (<c>IsRemote = false</c>) or fully-qualified remote ref (<c>"origin/feature"</c>, <c>IsRemote = true</c>).</param>
/// <param name="IsRemote">Mirrors whether the handler was invoked for a remote branch (<c>--remote</c>).</param>
/// <param name="Status">
///     Kebab-case wire value: <c>"switched"</c>, <c>"checked-out"</c>, or
///     <c>"remote-switched"</c> (worktree switched and a local clone exists or was just created).
/// </param>
/// <param name="Message">Free-form outcome text; empty on the success path.</param>
public sealed record SwitchReport(
    int SchemaVersion,
    string Command,
    string Name,
    bool IsRemote,
    string Status,
    string Message
);
