using System.Collections.Immutable;
using Graft.Application.Settings;
using Graft.Core.Git;
using Graft.Gui.Localization;
using Graft.Gui.Mvvm;
using Graft.Gui.Services;

namespace Graft.Gui.ViewModels;

/// <summary>Create worktree (<c>git worktree add</c>): an already-open repository can get a second working copy — for code review, or to build a release without disturbing the current work. Two ways in: a new branch (named here, started from the combobox point) or an existing local branch that no worktree has checked out yet — git only ever permits one.</summary>
public sealed class WorktreeDialogViewModel : ViewModelBase
{
    /// <summary>
    /// Kept only so DefaultFolder can place a new worktree beside the repository and resolve
    /// relative folders against it.
    /// </summary>
    private readonly string _repositoryRoot;
    private readonly HashSet<string> _localNames;
    private readonly IFolderPicker _folderPicker;
    private readonly Func<GitWorktreeAddRequest, Task<GitOperationResult>> _add;
    private readonly Action<string, bool> _created;
    private readonly Action _close;
    private int _modeIndex;
    private BranchItem? _selectedExisting;
    private string _startPoint;
    private bool _folderEdited;
    private string? _error;
    private bool _isBusy;
    private string _branchName = string.Empty;
    private string _folder = string.Empty;
    private bool _openAfter = true;

    public WorktreeDialogViewModel(
        string repositoryRoot,
        IReadOnlyList<BranchItem> branches,
        IReadOnlyList<string> startPoints,
        string startPoint,
        IFolderPicker folderPicker,
        Func<GitWorktreeAddRequest, Task<GitOperationResult>> add,
        Action<string, bool> created,
        Action close)
    {
        _repositoryRoot = repositoryRoot;
        // All local names, including branches checked out elsewhere, so a new-branch name that
        // clashes with any of them is refused before git sees it.
        _localNames = branches.Select(b => b.Name).ToHashSet(StringComparer.Ordinal);
        // Git allows a branch in one worktree only, so the current branch and those checked out in
        // another worktree are never offered.
        ExistingBranches = [.. branches.Where(b => !b.IsCurrent && !b.InOtherWorktree)];
        // A preselected point missing from the offered list is put first so the combobox can still
        // show it.
        StartPoints = startPoints.Contains(startPoint) ? startPoints : [startPoint, .. startPoints];
        _startPoint = startPoint;
        _folderPicker = folderPicker;
        _add = add;
        _created = created;
        _close = close;
        // With no free branch nothing is selected; TargetBranch is then empty and CanCreate stays
        // false.
        _selectedExisting = ExistingBranches.Count > 0 ? ExistingBranches[0] : null;

        // Create and Browse stay disabled while an add is running, so a second request cannot
        // start before the first returns.
        CreateCommand = new AsyncRelayCommand(CreateAsync, () => !_isBusy && CanCreate);
        CancelCommand = new RelayCommand(_close, () => !_isBusy);
        BrowseCommand = new AsyncRelayCommand(BrowseAsync, () => !_isBusy);
    }

    public AsyncRelayCommand CreateCommand { get; }

    public RelayCommand CancelCommand { get; }

    public AsyncRelayCommand BrowseCommand { get; }

    /// <summary>0 = new branch, 1 = existing branch.</summary>
    public int ModeIndex
    {
        get => _modeIndex;
        set
        {
            // Negative values are ignored, since a combobox with nothing selected reports -1.
            if (value >= 0 && SetProperty(ref _modeIndex, value))
            {
                Error = null;
                OnPropertyChanged(nameof(IsNewBranch));
                OnPropertyChanged(nameof(IsExistingBranch));
                // Switching mode changes the target branch, so the default folder and hint are
                // recomputed.
                RefreshDerived();
            }
        }
    }

    public bool IsNewBranch => _modeIndex == 0;

    public bool IsExistingBranch => _modeIndex == 1;

    public string BranchName
    {
        get => _branchName;
        set
        {
            if (SetProperty(ref _branchName, value))
            {
                Error = null;
                RefreshDerived();
            }
        }
    }

    /// <summary>Local branches no worktree has checked out — empty when none are left.</summary>
    public IReadOnlyList<BranchItem> ExistingBranches { get; }

    public BranchItem? SelectedExisting
    {
        get => _selectedExisting;
        set
        {
            if (SetProperty(ref _selectedExisting, value))
            {
                Error = null;
                RefreshDerived();
            }
        }
    }

    /// <summary>"From" — the offered start points, with the preselected one put first when it is not among them.</summary>
    public IReadOnlyList<string> StartPoints { get; }

    public string StartPoint
    {
        get => _startPoint;
        set
        {
            if (SetProperty(ref _startPoint, value))
            {
                Error = null;
            }
        }
    }

    /// <summary>The placement folder; seeded beside the repository (<see cref="DefaultFolder"/>) and kept in step with the target branch until anyone edits it or picks one.</summary>
    public string Folder
    {
        get => _folder;
        set
        {
            if (SetProperty(ref _folder, value))
            {
                // Any write through this setter, including a cleared box, freezes the folder
                // against later branch changes.
                _folderEdited = true;
                Error = null;
                CreateCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>"Open the new worktree" — handed on to the caller together with the new folder once it exists.</summary>
    public bool OpenAfter
    {
        get => _openAfter;
        set => SetProperty(ref _openAfter, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
            {
                CreateCommand.RaiseCanExecuteChanged();
                CancelCommand.RaiseCanExecuteChanged();
                BrowseCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>The error from a failed <c>git worktree add</c>. Cleared on the next edit.</summary>
    public string? Error
    {
        get => _error;
        private set
        {
            if (SetProperty(ref _error, value))
            {
                RefreshHint();
            }
        }
    }

    /// <summary>The line under the inputs: the reason at hand — the error, else the name state, else an empty hint.</summary>
    public string Hint => _error
        ?? (_modeIndex == 0 ? NewNameHint() : _selectedExisting is null ? Localizer.Current["Dialog.NoFreeBranches"] : string.Empty);

    public bool HasHint => Hint.Length > 0;

    /// <summary>
    /// Red only when the new name is already taken or no existing branch is free; an empty name is
    /// no error.
    /// </summary>
    public bool IsHintError => _error is not null
        || (_modeIndex == 0 && _branchName.Trim().Length > 0 && _localNames.Contains(_branchName.Trim()))
        || (_modeIndex == 1 && _selectedExisting is null);

    /// <summary><c>git worktree add -b</c> rules, checked before the call: the target must not be a local branch already — that case is the existing-branch mode, which names it honestly.</summary>
    private bool CanCreate =>
        TargetBranch.Length > 0 && _folder.Trim().Length > 0
        && (_modeIndex == 1 || !_localNames.Contains(TargetBranch));

    /// <summary>The branch the new worktree will have — explicit name, or the chosen existing branch.</summary>
    private string TargetBranch => _modeIndex == 0
        ? _branchName.Trim()
        : _selectedExisting?.Name ?? string.Empty;

    /// <summary>Next to the repository: the repository's name plus the branch's leaf (slashes reading as dashes on disk).</summary>
    public static string DefaultFolder(string repositoryRoot, string branch)
    {
        // A trailing separator is trimmed first, or GetFileName would return empty and
        // GetDirectoryName the root itself.
        var root = repositoryRoot.TrimEnd(
            Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // For a drive root GetDirectoryName returns null, so the root itself is used as the
        // parent.
        var parent = Path.GetDirectoryName(root) ?? root;
        // For example, repository C:\src\app and branch feature/login give
        // C:\src\app-feature-login.
        var leaf = branch.Replace('/', '-').Replace('\\', '-');
        return Path.Combine(parent, Path.GetFileName(root) + "-" + leaf);
    }

    private string NewNameHint()
    {
        var name = _branchName.Trim();
        if (name.Length == 0)
        {
            return string.Empty;
        }

        return _localNames.Contains(name)
            ? Localizer.Current.Format("Dialog.NameTaken", name)
            : Localizer.Current["Dialog.NameFreeEverywhere"];
    }

    private void RefreshDerived()
    {
        // Folder's setter is bypassed here so this automatic update does not count as a user edit.
        if (!_folderEdited)
        {
            var target = TargetBranch;
            // An empty target leaves the folder empty rather than pointing at a folder named after
            // the repository plus a dash.
            SetProperty(ref _folder, target.Length == 0 ? string.Empty : DefaultFolder(_repositoryRoot, target), nameof(Folder));
        }

        RefreshHint();
        CreateCommand.RaiseCanExecuteChanged();
    }

    private void RefreshHint()
    {
        OnPropertyChanged(nameof(Hint));
        OnPropertyChanged(nameof(HasHint));
        OnPropertyChanged(nameof(IsHintError));
    }

    private async Task BrowseAsync()
    {
        // An empty or whitespace result means the picker was cancelled and the folder stays as it
        // was.
        var picked = await _folderPicker.PickFolderAsync(Localizer.Current["Dialog.WorktreeFolderPick"], CancellationToken.None);
        if (string.IsNullOrWhiteSpace(picked))
        {
            return;
        }

        // The picked folder is a parent: the worktree's own leaf folder lands inside it.
        var target = TargetBranch;
        // Before any branch is chosen, the placeholder "branch" still gives a leaf such as
        // app-branch.
        var leaf = Path.GetFileName(DefaultFolder(_repositoryRoot, target.Length == 0 ? "branch" : target));
        _folderEdited = true;
        SetProperty(ref _folder, Path.Combine(picked, leaf), nameof(Folder));
        Error = null;
        CreateCommand.RaiseCanExecuteChanged();
    }

    private async Task CreateAsync()
    {
        // Relative folders resolve against the repository root — never against the process working directory.
        var folder = Path.GetFullPath(_folder.Trim(), _repositoryRoot);
        var request = _modeIndex == 0
            ? GitWorktreeAddRequest.NewBranch(
                folder, _branchName.Trim(),
                string.IsNullOrWhiteSpace(_startPoint) ? null : _startPoint.Trim())
            : GitWorktreeAddRequest.ExistingBranch(folder, _selectedExisting!.Name);

        IsBusy = true;
        try
        {
            var result = await _add(request);
            if (result.Succeeded)
            {
                // The dialog closes before the callback runs, so opening the new worktree happens
                // with the dialog already gone.
                _close();
                _created(folder, _openAfter);
            }
            else
            {
                // A failure keeps the dialog open with git's message, or a generic text when the
                // result carries none.
                Error = result.Message ?? Localizer.Current["Dialog.WorktreeFailed"];
            }
        }
        finally
        {
            // Runs on success and failure alike, so the commands are enabled again.
            IsBusy = false;
        }
    }
}
