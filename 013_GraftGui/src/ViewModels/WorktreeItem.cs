using Graft.Core.Git;
using Graft.Gui.Localization;
using Graft.Gui.Mvvm;

namespace Graft.Gui.ViewModels;

/// <summary>One worktree on the groups column: its branch — or detached HEAD — and an honest count of changed files (no fake unread numbers) while the count is known. <see cref="IsMain"/> marks the repository's primary working copy.</summary>
public sealed class WorktreeItem : ViewModelBase
{
    private int? _changedCount;

    public WorktreeItem(GitWorktreeInfo worktree, string? groupTag = null)
    {
        Worktree = worktree;
        Name = FolderName(worktree.Path);
        // With no branch and no detached HEAD a dash is shown rather than an empty line.
        var branch = worktree.Branch ?? (worktree.IsDetached ? Localizer.Current["Branches.Detached"] : "—");
        BranchText = string.IsNullOrEmpty(groupTag) ? branch : branch + " · " + groupTag;
        IsGrouped = !string.IsNullOrEmpty(groupTag);
    }

    public bool IsGrouped { get; }

    public GitWorktreeInfo Worktree { get; }

    public string Path => Worktree.Path;

    public string Name { get; }

    public string BranchText { get; }

    public string? Branch => Worktree.Branch;

    public bool IsCurrent => Worktree.IsCurrent;

    public bool IsMain => Worktree.IsMain;

    /// <summary>Changed-file count for the opened group; <c>null</c> until that group's status is known (never guessed for closed groups); <c>0</c> ⇒ clean.</summary>
    public int? ChangedCount
    {
        get => _changedCount;
        set
        {
            if (SetProperty(ref _changedCount, value))
            {
                OnPropertyChanged(nameof(HasChanges));
                OnPropertyChanged(nameof(ChangedText));
            }
        }
    }

    public bool HasChanges => _changedCount is > 0;

    /// <summary>
    /// Zero and unknown both yield empty text, so a clean worktree and an unchecked one look the
    /// same.
    /// </summary>
    public string ChangedText => _changedCount is > 0 ? Localizer.Current.Plural("Count.Changes", _changedCount!.Value) : string.Empty;

    public static string FolderName(string path)
    {
        var trimmed = path.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
        var name = System.IO.Path.GetFileName(trimmed);
        // A bare root such as C:\ has no file name, so the full path is shown instead.
        return string.IsNullOrEmpty(name) ? path : name;
    }
}
