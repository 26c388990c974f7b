namespace Graft.Application.Reports;

/// <summary>
/// One JSON record of the stash list report. <see cref="Hash"/> is the stash
/// commit, <see cref="Branch"/> the branch it was stashed on, <see cref="Date"/>
/// its date and <see cref="Message"/> its message.
/// </summary>
public sealed record StashDto(
    int Index,
    string Selector,
    string Hash,
    string Branch,
    string Message,
    string Date);
