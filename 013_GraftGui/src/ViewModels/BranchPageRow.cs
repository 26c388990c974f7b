using System.Collections.Generic;

namespace Graft.Gui.ViewModels;

/// <summary>Immutable inputs the pure section builder consumes (the model layer's repository seam).</summary>
public sealed record BranchListSource(
    IReadOnlyList<BranchItem> Local,
    IReadOnlyList<BranchItem> Remote,
    IReadOnlyList<string> Tags,
    IReadOnlyList<WorktreeItem> Worktrees);

/// <summary>One row of the embedded branches graph: identical in both panels so they stay aligned.</summary>
public sealed class BranchPageRow
{
    /// <summary>
    /// Optional; when null the commit columns render as empty strings, so a row can stand for a
    /// branch without a loaded commit.
    /// </summary>
    private readonly CommitItem? _commit;

    public BranchPageRow(string name, BranchItem? branch, int? laneColor, CommitItem? commit)
    {
        _commit = commit;
        Name = name;
        Branch = branch;
        LaneColor = laneColor;
    }

    public string Name { get; }

    public BranchItem? Branch { get; }

    /// <summary>
    /// Both flags compare against true so a row with no branch reads as neither agent nor human.
    /// </summary>
    public bool IsAgentBranch => Branch?.IsGrouped == true;

    public bool IsHumanBranch => Branch?.IsHuman == true;

    public int? LaneColor { get; }

    public bool IsCurrent => Branch?.IsCurrent == true;

    public bool HasCounters => Branch?.HasCounters == true;

    public string Subject => _commit?.Subject ?? string.Empty;

    public string Author => _commit?.Author ?? string.Empty;

    public string DateText => _commit?.DateText ?? string.Empty;

    /// <summary>
    /// A missing branch or upstream shows a dash rather than an empty cell.
    /// </summary>
    public string Upstream => Branch?.Upstream ?? "—";
}
