using Graft.Core.Git;
using Graft.Core.Git.Status;

namespace Graft.Gui.ViewModels;

/// <summary>
/// One entry in the Changes list. Named Changes to match the panel taxonomy.
/// </summary>
public sealed class ChangeItem : Mvvm.ViewModelBase
{
    private Core.Git.Status.StatusEntry _entry;   // mutable: a refresh can rewrite the entry
    private readonly Action<ChangeItem, bool>? _stageToggled;
    private string _label;                        // field-backed + OnPropertyChanged (it changes with the entry)
    private Core.Git.LockInfo? _lock;             // first lock on this change's path, if any

    public ChangeItem(StatusEntry entry, Action<ChangeItem, bool>? stageToggled = null,
        bool? isStructured = null)
    {
        _entry = entry;
        _stageToggled = stageToggled;
        _label = Describe(entry);
        // Default off TypeTag — a post-rename .uasset/.umap must count as structured
        // even though its displayed Path/FileName no longer say so
        IsAsset = isStructured ?? TypeTag is "BP" or "MAP";
    }

    public StatusEntry Entry => _entry;
    public string Path => _entry.Path;
    /// <summary>
    /// A trailing slash is trimmed first so a directory entry like "a/b/" yields "b", not an empty
    /// name.
    /// </summary>
    public string FileName => System.IO.Path.GetFileName(_entry.Path.TrimEnd('/'));
    public string Folder
    {
        get
        {
            var path = _entry.Path.TrimEnd('/');
            var slash = path.LastIndexOf('/');
            // A top-level path has no slash and gets an empty folder, e.g. "x.txt" gives "".
            return slash >= 0 ? path[..slash] : string.Empty;
        }
    }
    public string TypeTag => FileTypeTag.For(_entry.Path);   // Unreal BP / MAP / DT tag; empty otherwise
    public bool IsAsset { get; }
    public string StatusLetter => _entry.Kind switch
    {
        StatusEntryKind.Unmerged => "!",
        StatusEntryKind.Untracked => "A",
        StatusEntryKind.Renamed => "R",
        _ => ChangeOf(_entry) switch   // plain entries store their letter on the side
        {
            StatusChange.Added => "A",
            StatusChange.Deleted => "D",
            _ => "M"
        }
    };
    /// <summary>
    /// Whatever is not added, deleted or a conflict reads as modified, including renames, copies
    /// and type changes.
    /// </summary>
    public bool IsModifiedFile => !IsAddedFile && !IsDeletedFile && !IsConflict;
    /// <summary>Human-readable status descriptor — rewritten when a refresh changes the entry.</summary>
    public string Label { get => _label; private set => SetProperty(ref _label, value); }
    public bool IsAddedFile => _entry.Kind == StatusEntryKind.Untracked || ChangeOf(_entry) == StatusChange.Added;
    /// <summary>
    /// A conflict is never shown as deleted, even when its side change says Deleted.
    /// </summary>
    public bool IsDeletedFile => _entry.Kind != StatusEntryKind.Unmerged && ChangeOf(_entry) == StatusChange.Deleted;
    public bool IsConflict => _entry.Kind == StatusEntryKind.Unmerged;

    /// <summary>Stage checkbox; toggling asks the owner to stage or unstage the file.</summary>
    public bool IsStaged
    {
        get => IsStagedIn(_entry);
        set
        {
            // Conflict rows cannot toggle, and a set to the current value must not ask the owner
            // to stage again.
            if (value != IsStaged && CanToggleStage)
            {
                // The owner does the staging; IsStaged only changes once a later Update brings an
                // entry with a changed index side.
                _stageToggled?.Invoke(this, value);
            }
            // Raised even when nothing was invoked, so a checkbox ticked on a conflict row, or
            // before the owner restages, snaps back to the entry's real state.
            OnPropertyChanged(nameof(IsStaged));
        }
    }

    /// <summary>
    /// Update re-raises this because a refresh can turn a row into or out of a conflict.
    /// </summary>
    public bool CanToggleStage => _entry.Kind != StatusEntryKind.Unmerged;

    /// <summary>
    /// Who holds the lock on this path, or null when it is not locked.
    /// </summary>
    public string LockText => _lock is null
        ? null
        : (_lock.IsMine != true
            ? Gui.Localization.Localizer.Current.Format("Lock.Other", _lock.Owner)
            : Gui.Localization.Localizer.Current["Lock.Mine"]);

    public bool IsLockedByMe => _lock?.IsMine == true;
    /// <summary>
    /// IsMine may be null; an unknown owner counts as another user, not as mine.
    /// </summary>
    public bool IsLockedByOther => _lock is not null && _lock.IsMine != true;

    /// <summary>Applies a lock probe result; returns true when it changed what's displayed.</summary>
    public bool SetLock(LockInfo? info)
    {
        // Same info means no repaint and a false result; a null probe on an unlocked row is also a
        // no-op.
        if (info == _lock) return false;
        _lock = info;
        OnPropertyChanged(nameof(LockText));
        OnPropertyChanged(nameof(IsLockedByMe));
        OnPropertyChanged(nameof(IsLockedByOther));
        return true;
    }

    /// <summary>
    /// The change list is reconciled IN PLACE: swap-for-a-new-one on every
    /// refresh reset the scroll and lost in-flight row state. A refresh can also reclassify a
    /// row — a staged new file becomes a staged modification, "added" becomes a tracked
    /// change — so every derived property re-raises. Returns true when the entry
    /// changed, so the reconciler can re-bucket the item.
    /// </summary>
    public bool Update(StatusEntry entry)
    {
        // Record equality is assumed here: an equal entry re-raises nothing and reports no change,
        // so the reconciler leaves the row where it is.
        if (entry == _entry)
        {
            return false;
        }
        _entry = entry;
        // Assigning through Label rather than _label raises its change notification, so a bound
        // label follows a reclassified entry.
        Label = Describe(entry);
        OnPropertyChanged(nameof(IsAddedFile));
        OnPropertyChanged(nameof(IsDeletedFile));
        OnPropertyChanged(nameof(IsConflict));
        OnPropertyChanged(nameof(IsModifiedFile));
        OnPropertyChanged(nameof(StatusLetter));
        OnPropertyChanged(nameof(IsStaged));
        OnPropertyChanged(nameof(CanToggleStage));
        return true;
    }

    // Worktree change wins when unstaged; otherwise the staged one.
    private static StatusChange ChangeOf(StatusEntry entry)
        => entry.Worktree != StatusChange.Unmodified ? entry.Worktree : entry.Index;

    // Staged whenever the index side carries a change, so partially-staged files read as staged.
    private static bool IsStagedIn(StatusEntry entry)
        => entry.Kind is not (StatusEntryKind.Unmerged or StatusEntryKind.Untracked or StatusEntryKind.Unmerged)
           && entry.Index != StatusChange.Unmodified;

    private static string Describe(StatusEntry entry) => entry.Kind switch
    {
        StatusEntryKind.Unmerged => Gui.Localization.Localizer.Current["Status.Conflict"],
        StatusEntryKind.Untracked => Gui.Localization.Localizer.Current["Status.New"],
        StatusEntryKind.Renamed => Gui.Localization.Localizer.Current["Status.Renamed"],
        _ => (entry.Worktree != StatusChange.Unmodified ? entry.Worktree : entry.Index) switch
        {
            StatusChange.Added => Gui.Localization.Localizer.Current["Status.Added"],
            StatusChange.Deleted => Gui.Localization.Localizer.Current["Status.Deleted"],
            StatusChange.TypeChanged => Gui.Localization.Localizer.Current["Status.TypeChanged"],
            StatusChange.Copied => Gui.Localization.Localizer.Current["Status.Copied"],
            _ => Gui.Localization.Localizer.Current["Status.Modified"]
        }
    };
}
