namespace Graft.Application.Reports;

/// <summary>One conflict in a merge report, with the enclosing named object of each side.</summary>
public sealed record MergeConflictDto(
    string Path,
    string Kind,
    string Category,
    string Resolution,
    bool IsResolved,
    ValueDto? Base,
    ValueDto? Ours,
    ValueDto? Theirs,
    MergeObjectDto? BaseObject,
    MergeObjectDto? OursObject,
    MergeObjectDto? TheirsObject);

/// <summary>The enclosing named object of one side's snapshot, with its class.</summary>
public sealed record MergeObjectDto(string Name, ValueDto Class);
