using Graft.Core.Git;
using Graft.Gui.Localization;
using Graft.Sdk;

namespace Graft.Gui.ViewModels;

public sealed class BranchItem
{
    /// <summary>
    /// Leaving groupsKnown false marks the branch as unclassified, so IsHuman stays false even for
    /// an ungrouped local branch.
    /// </summary>
    public BranchItem(GitBranchInfo branch, GitWorktreeInfo? otherWorktree = null, BranchGroupContribution? group = null, bool groupsKnown = false)
    {
        Branch = branch;
        WorktreePath = otherWorktree?.Path;
        // The worktree's folder name; the window formats it.
        WorktreeName = otherWorktree == null ? null : WorktreeItem.FolderName(otherWorktree.Path);
        GroupId = group?.Id;
        GroupTitle = group?.Title();
        // Grouping depends only on a contribution being passed, not on its id or title being
        // non-empty.
        IsGrouped = group != null;
        GroupsKnown = groupsKnown;
    }

    public GitBranchInfo Branch { get; }

    public string Name => Branch.Name;

    public bool IsCurrent => Branch.IsCurrent;

    public bool IsRemote => Branch.IsRemote;

    /// <summary>Whether <see cref="IsHuman"/> and <see cref="IsGrouped"/> are known at all. False
    /// while the contributions that classify local branches haven't arrived yet.</summary>
    public bool GroupsKnown { get; }

    /// <summary>Whether a contribution grouped this branch. A grouped branch is listed under its
    /// contribution's own group header, never under Local.</summary>
    public bool IsGrouped { get; }

    /// <summary>The contribution's id; null for ungrouped branches.</summary>
    public string? GroupId { get; }

    /// <summary>The contribution's localized title, as captured from the contribution — the builder
    /// uppercases it into the group header; null for ungrouped branches.</summary>
    public string? GroupTitle { get; }

    /// <summary>A local branch no contribution grouped. False while the grouping contributions are
    /// not known yet (<see cref="GroupsKnown"/>).</summary>
    public bool IsHuman => GroupsKnown && !IsGrouped && !Branch.IsRemote;

    public string CommitHash => Branch.CommitHash;

    /// <summary>The other worktree's folder when this branch is checked out in another registered
    /// worktree of this repo, otherwise null.</summary>
    public string? WorktreePath { get; }

    /// <summary>That worktree's folder name (<see cref="WorktreeItem.FolderName"/>); the window
    /// formats it into the row's localized tooltip line.</summary>
    public string? WorktreeName { get; }

    /// <summary>Checked out in another registered worktree.</summary>
    public bool InOtherWorktree => WorktreePath != null;

    /// <summary>A dot for the checked-out branch, empty otherwise.</summary>
    public string Marker => Branch.IsCurrent ? "●" : string.Empty;

    /// <summary>The upstream-counter text ("↑2 ↓3"), or the localized note for a branch whose
    /// upstream tracking ref is gone.</summary>
    public string Badge => Branch switch
    {
        { UpstreamGone: true } => Localizer.Current["Branches.UpstreamGone"],
        { Ahead: > 0, Behind: > 0 } => $"↑{Branch.Ahead} ↓{Branch.Behind}",
        { Ahead: > 0 } => $"↑{Branch.Ahead}",
        { Behind: > 0 } => $"↓{Branch.Behind}",
        _ => string.Empty,
    };

    /// <summary>The upstream tracking branch, if any.</summary>
    public string? Upstream => Branch.Upstream;

    /// <summary>Whether the counters mean anything: a local branch with an existing upstream.</summary>
    public bool HasCounters => !Branch.IsRemote && Branch.Upstream != null && !Branch.UpstreamGone;

    /// <summary>Whether the branch has local commits the upstream doesn't.</summary>
    public bool HasAhead => Branch.Ahead > 0;

    /// <summary>Whether the upstream has commits the branch doesn't.</summary>
    public bool HasBehind => Branch.Behind > 0;

    /// <summary>"↑3": the ahead counter as its own text.</summary>
    public string AheadText => $"↑{Branch.Ahead}";

    /// <summary>"↓2", see <see cref="AheadText"/>.</summary>
    public string BehindText => $"↓{Branch.Behind}";

    /// <summary>Inline subtext: empty for remote rows; otherwise the upstream, or a localized note
    /// when the upstream is gone or missing.</summary>
    public string Sub
    {
        get
        {
            // Case order matters: remote rows stay empty even when they carry an upstream, and a
            // gone upstream hides the recorded upstream name.
            return Branch switch
            {
                { IsRemote: true } => string.Empty,
                { UpstreamGone: true } => Localizer.Current["Branches.UpstreamGone"],
                { Upstream: { } upstream } => upstream,
                _ => Localizer.Current["Branches.NoUpstream"],
            };
        }
    }

    /// <summary>The name without its remote prefix ("main" for "origin/main"); local branches keep
    /// their whole name.</summary>
    public string LocalName
    {
        get
        {
            if (!Branch.IsRemote)
                return Branch.Name;
            // Splits at the first slash, so "origin/feature/x" gives "feature/x"; a remote ref
            // without a slash keeps its whole name.
            int slash = Branch.Name.IndexOf('/', StringComparison.Ordinal);
            return slash >= 0 ? Branch.Name[(slash + 1)..] : Branch.Name;
        }
    }

    /// <summary>The remote a remote-tracking branch belongs to ("origin" for "origin/main"). Empty
    /// for local branches and for remote refs without a slash.</summary>
    public string Remote
    {
        get
        {
            int slash = Branch.Name.IndexOf('/', StringComparison.Ordinal);
            // Uses the first slash too, so a remote whose name contains a slash is cut at that
            // slash.
            return Branch.IsRemote && slash >= 0 ? Branch.Name[..slash] : string.Empty;
        }
    }
}
