using System.Collections.Generic;

namespace Graft.Application.Reports;

/// <summary>
/// The stash list report. <see cref="Action"/> is what the command did and
/// <see cref="Stashes"/> the stashes as they stand after that action.
/// </summary>
public sealed record StashListReport(
    int SchemaVersion,
    string Command,
    string Action,
    IReadOnlyList<StashDto> Stashes);
