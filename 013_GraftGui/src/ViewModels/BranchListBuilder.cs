using Graft.Gui.Localization;

namespace Graft.Gui.ViewModels;

/// <summary>Turns the branch lists plus the current options (query, current-branch group, collapsed
/// groups, remote and tag toggles) into a flat list of display rows. Pure: no IO, no git, no GUI
/// state beyond the options handed in. The caller owns the <see cref="BranchListSource"/> and
/// <see cref="BranchListOptions"/> and rebuilds whenever they change.</summary>
public static class BranchListBuilder
{
    public const string LocalGroup = "local";
    public const string RemoteGroup = "remote";
    public const string TagsGroup = "tags";
    public const string WorktreesGroup = "worktrees";

    public static List<BranchListRow> Build(BranchListSource source, BranchListOptions options, BranchListActions actions)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(actions);

        var rows = new List<BranchListRow>();
        bool searching = !string.IsNullOrWhiteSpace(options.Query);
        // While a search is active every group is forced open, so a collapsed group never hides a
        // match; the collapsed set itself is left untouched and applies again once the query is
        // cleared.
        bool Expanded(string group) => searching || !options.CollapsedGroups.Contains(group);

        // CURRENT: the checked-out branch in its own group on top, taken out of LOCAL.
        if (options.CurrentGroup)
        {
            // Only the first current branch is taken; with none checked out (detached head) the
            // whole CURRENT group is skipped.
            BranchItem? current = source.Local.FirstOrDefault(static b => b.IsCurrent);
            if (current != null && BranchFilter.Matches(current.Name, options.Query))
            {
                // This header has an empty group key, so it is not collapsible and activating it
                // does nothing; its count is always 1.
                rows.Add(BranchListRow.CreateHeader(Localizer.Current["Branches.Current"], 1, string.Empty, true, actions));
                rows.Add(BranchListRow.CreateBranch(current, actions));
            }
        }

        // LOCAL: the ungrouped branches; the checked-out one comes first unless it has its own group.
        List<BranchItem> local = source.Local.Where(b => !options.CurrentGroup || !b.IsCurrent)
            .Where(b => BranchFilter.Matches(b.Name, options.Query))
            .OrderByDescending(static b => b.IsCurrent).ToList();
        // With GroupsKnown false every branch is still ungrouped here, so all local branches land
        // under the local header until contributions arrive.
        List<BranchItem> human = local.Where(static b => !b.IsGrouped).ToList();
        if (human.Count > 0)
        {
            rows.Add(BranchListRow.CreateHeader(options.LocalTitle, human.Count, LocalGroup, Expanded(LocalGroup), actions));
            if (Expanded(LocalGroup))
                rows.AddRange(human.Select(b => BranchListRow.CreateBranch(b, actions)));
        }

        // One group per contribution, its title uppercased into the header. The id, not the title,
        // is the collapse key.
        foreach (IGrouping<string, BranchItem> groupRows in local.Where(static b => b.IsGrouped).GroupBy(static b => b.GroupId ?? string.Empty, StringComparer.Ordinal))
        {
            List<BranchItem> members = groupRows.ToList();
            // The title comes from the first member only; members of one id are assumed to carry
            // the same title.
            string title = (members[0].GroupTitle ?? string.Empty).ToUpperInvariant();
            rows.Add(BranchListRow.CreateHeader(title, members.Count, groupRows.Key, Expanded(groupRows.Key), actions));
            if (Expanded(groupRows.Key))
                rows.AddRange(members.Select(b => BranchListRow.CreateBranch(b, actions)));
        }

        // REMOTE ("Remote  {origin}" when there is exactly one remote in the list), top-N with the
        // rest behind "Show more"; a search bypasses the limit.
        List<BranchItem> remote = source.Remote.Where(b => BranchFilter.Matches(b.Name, options.Query)).ToList();
        if (remote.Count > 0)
        {
            rows.Add(BranchListRow.CreateHeader(RemoteTitle(remote), remote.Count, RemoteGroup, Expanded(RemoteGroup), actions));
            if (Expanded(RemoteGroup))
            {
                // A zero or negative RemoteLimit shows no remote rows and puts everything behind
                // "Show more"; Take treats a negative count as zero.
                int shown = searching || options.ShowAllRemote ? remote.Count : Math.Min(options.RemoteLimit, remote.Count);
                rows.AddRange(remote.Take(shown).Select(b => BranchListRow.CreateBranch(b, actions)));
                // The "Show more" row counts only the hidden branches, e.g. 7 remotes with a limit
                // of 2 gives "show 5 more".
                if (shown < remote.Count)
                    rows.Add(BranchListRow.CreateMore(remote.Count - shown, actions));
            }
        }

        // TAGS (flat; matched by query, folded with the same expansion set).
        if (options.IncludeTags)
        {
            List<string> tags = source.Tags.Where(t => BranchFilter.Matches(t, options.Query)).ToList();
            if (tags.Count > 0)
            {
                rows.Add(BranchListRow.CreateHeader(Localizer.Current["Branches.Tags"], tags.Count, TagsGroup, Expanded(TagsGroup), actions));
                if (Expanded(TagsGroup))
                    rows.AddRange(tags.Select(t => BranchListRow.CreateTag(t, actions)));
            }
        }

        // WORKTREES, matched by name and branch text; the current one only when the caller asks
        // for it via IncludeCurrentWorktree.
        List<WorktreeItem> worktrees = source.Worktrees
            .Where(w => options.IncludeCurrentWorktree || !w.IsCurrent)
            .Where(w => BranchFilter.Matches(w.Name + " " + w.BranchText, options.Query))
            .ToList();
        if (worktrees.Count > 0)
        {
            rows.Add(BranchListRow.CreateHeader(options.WorktreeTitle, worktrees.Count, WorktreesGroup, Expanded(WorktreesGroup), actions));
            if (Expanded(WorktreesGroup))
                rows.AddRange(worktrees.Select(w => BranchListRow.CreateWorktree(w, actions)));
        }

        return rows;
    }

    /// <summary>"Remote", followed by two spaces and the remote's name when the list only holds one remote.</summary>
    private static string RemoteTitle(IReadOnlyList<BranchItem> remote)
    {
        // Remote refs without a slash give an empty remote and are ignored, so they neither count
        // as a second remote nor name one.
        List<string> remotes = remote.Select(static b => b.Remote).Where(static r => r.Length > 0).Distinct(StringComparer.Ordinal).ToList();
        string title = Localizer.Current["Branches.Remote"];
        // Two spaces separate the title from the name, e.g. "Remote  origin"; with two or more
        // distinct remotes the bare title is used.
        return remotes.Count == 1 ? title + "  " + remotes[0] : title;
    }
}
