using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using Graft.Application.Repositories;
using Graft.Core.Git;
using Graft.Core.Git.Status;
using Graft.Gui.Mvvm;
using Graft.Gui.Localization;
using Graft.Gui.Modules;
using Graft.Gui.Services;
using Microsoft.Extensions.Logging;

namespace Graft.Gui.ViewModels;

/// <summary>
/// The Branches tab of one repository window. It loads its own data — <c>git branch</c>
/// and <c>git worktree list</c> — and reloads when the <i>references</i> change (a
/// commit, fetch or remote update moves a tip) rather than on every working-tree save.
/// </summary>
public sealed partial class BranchesViewModel : ViewModelBase
{
	// ─────────────────────────────────────────────────────────────────
	// Construction and the lists
	// ─────────────────────────────────────────────────────────────────

	private readonly IUiDispatcher _ui;
	private readonly IFolderPicker _folderPicker;
	private readonly ILogger<BranchesViewModel> _logger;
	private RepositorySession? _session;

	// A refresh can land while the previous listing is still reading,
	// so loading is serialised and a request that arrives meanwhile is remembered.
	private bool _refreshing;
	private bool _refreshPending;
	private RepositorySession? _loadedSession;
	private CancellationTokenSource? _operationCancellation;

	private bool _isBusy;
	private string? _busyText;
	private string? _message;
	private bool _isMessageError;
	private string? _currentName;
	private BranchItem? _current;
	private BranchItem? _pendingSwitch;
	private WorktreeDialogViewModel? _worktreeDialog;

	// Counting a worktree's changes runs `git status` in a worktree that is often somewhere
	// else on disk, one process each, so a repository with many of them means that many
	// processes at once on the ThreadPool. Bounded so the badges do not all appear over the
	// first second.
	private const int WorktreeCountParallelism = 3;

	// The per-worktree counts were last taken for this repository at this time; a refresh
	// within the interval keeps them rather than starting another count per worktree.
	private RepositorySession? _countedSession;
	private long _countedAt;

	private Task _refreshTask = Task.CompletedTask;

	public ObservableCollection<BranchItem> LocalBranches { get; } = new();
	public ObservableCollection<BranchItem> RemoteBranches { get; } = new();
	public ObservableCollection<WorktreeItem> Worktrees { get; } = new();
	public IReadOnlyList<string> Tags { get; private set; } = [];

	public BranchesViewModel(
		IUiDispatcher ui,
		IFolderPicker folderPicker,
		ILogger<BranchesViewModel> logger)
	{
		_ui = ui;
		_folderPicker = folderPicker;
		_logger = logger;
		FetchCommand = new AsyncRelayCommand(FetchAsync, () => CanStartOperation);
		PullCommand = new AsyncRelayCommand(PullAsync, () => CanStartOperation);
		FastForwardCommand = new AsyncRelayCommand(FastForwardAsync, () => CanStartOperation);
		PushCommand = new AsyncRelayCommand(PushAsync, () => CanStartOperation);
		NewBranchCommand = new RelayCommand(() => ShowBranchDialog(null));
		NewWorktreeCommand = new RelayCommand(() => ShowWorktreeDialog(null));
		CancelOperationCommand = new RelayCommand(
			() => _operationCancellation?.Cancel(),
			() => _isBusy);
		DismissMessageCommand = new RelayCommand(() => Message = null);
		CancelSwitchCommand = new RelayCommand(CloseSwitchPrompt);
		CarrySwitchCommand = new AsyncRelayCommand(() => ResolveSwitchAsync(stash: false), () => !_isBusy);
		StashSwitchCommand = new AsyncRelayCommand(() => ResolveSwitchAsync(stash: true), () => !_isBusy);
	}

	// ─────────────────────────────────────────────────────────────────
	// Toolbar
	// ─────────────────────────────────────────────────────────────────

	public AsyncRelayCommand FetchCommand { get; }
	public AsyncRelayCommand PullCommand { get; }
	public AsyncRelayCommand FastForwardCommand { get; }
	public AsyncRelayCommand PushCommand { get; }
	public RelayCommand NewBranchCommand { get; }
	public RelayCommand NewWorktreeCommand { get; }
	public RelayCommand CancelOperationCommand { get; }
	public RelayCommand DismissMessageCommand { get; }

	/// <summary>
	/// Raised whenever the lists have been rebuilt or the branch grouping changed.
	/// </summary>
	public event EventHandler? Refreshed;

	/// <summary>Asks the window to open <paramref name="path"/> ("Launch in a new worktree").</summary>
	public event EventHandler<string>? OpenRepositoryRequested;

	/// <summary>
	/// What the lists should show — branches their group hides are left out, everything
	/// when no groups are set.
	/// </summary>
	public IReadOnlyList<BranchItem> VisibleLocalBranches =>
		[.. LocalBranches.Where(b => Groups?.IsBranchHidden(b.Name, isRemote: false) != true)];

	public IReadOnlyList<BranchItem> VisibleRemoteBranches =>
		[.. RemoteBranches.Where(b => Groups?.IsBranchHidden(b.Name, isRemote: true) != true)];

	/// <summary>Everything both sides need to place a commit on a lane, from one read.</summary>
	public BranchListSource Source => new(
		VisibleLocalBranches.ToArray(),
		VisibleRemoteBranches.ToArray(),
		Tags,
		[.. Worktrees.Where(w => Groups?.IsBranchHidden(w.Branch, isRemote: false) != true)]);

	/// <summary>
	/// The user's own branch grouping (see <see cref="BranchGroups"/>), set once when the
	/// view model is created. Subscribes to its <see cref="BranchGroups.Changed"/> event so a
	/// change restyles the lists (e.g. group highlight) without waiting for the next
	/// git-triggered refresh.
	/// </summary>
	public BranchGroups? Groups
	{
		get => _groups;
		init
		{
			_groups = value;
			if (value is not null)
				value.Changed += (_, _) => Refreshed?.Invoke(this, EventArgs.Empty);
		}
	}

	/// <summary>
	/// What the heading line reports: the current branch and — when there are any — how far
	/// it is ahead of and behind its upstream. Null until the first listing has loaded.
	/// </summary>
	public string? CurrentBranchLabel { get; private set; }

	/// <summary>
	/// The current branch's checkout name, the detached label when HEAD is detached, or
	/// null before the first listing loads.
	/// </summary>
	public string? CurrentBranchName => _currentName;
	public bool HasCurrentBranch => _currentName is not null;
	public bool HasCurrentCounters => _current?.HasCounters is true;
	public string CurrentAheadText => _current?.AheadText ?? "↑0";
	public string CurrentBehindText => _current?.BehindText ?? "↓0";
	public bool CurrentHasAhead => _current?.HasAhead is true;
	public bool CurrentHasBehind => _current?.HasBehind is true;

	/// <summary>
	/// The branch tips the lists last showed — the signature the badge coordinators record
	/// against a tip set. Updated exactly when the lists update, so "the signature still
	/// describes our tips" is what "the lists reached a repository state" means.
	/// </summary>
	public string TipsSignature => _tipsSignature;

	public IReadOnlyList<string> AllTips { get; private set; } = [];

	private string _tipsSignature = string.Empty;

	/// <summary>Whether HEAD is detached.</summary>
	public bool IsDetached { get; private set; }

	public bool IsBusy
	{
		get => _isBusy;
		private set
		{
			// Every command's CanExecute depends on the busy flag, so buttons enable and disable
			// the moment it flips.
			if (SetProperty(ref _isBusy, value))
				RaiseAllCanExecuteChanged();
		}
	}

	public string? BusyText
	{
		get => _busyText;
		private set => SetProperty(ref _busyText, value);
	}

	public string? Message
	{
		get => _message;
		private set
		{
			if (SetProperty(ref _message, value))
				OnPropertyChanged(nameof(HasMessage));
		}
	}

	public bool HasMessage => _message is not null;

	public bool IsMessageError
	{
		get => _isMessageError;
		private set => SetProperty(ref _isMessageError, value);
	}

	// ─────────────────────────────────────────────────────────────────
	// Switching branches
	// ─────────────────────────────────────────────────────────────────

	public bool IsSwitchPromptOpen => _pendingSwitch is not null;

	public string SwitchPromptText
	{
		get => _switchPromptText;
		private set => SetProperty(ref _switchPromptText, value);
	}

	public BranchItem? PendingSwitch => _pendingSwitch;

	public RelayCommand CancelSwitchCommand { get; }
	public AsyncRelayCommand CarrySwitchCommand { get; }
	public AsyncRelayCommand StashSwitchCommand { get; }

	public WorktreeDialogViewModel? WorktreeDialog
	{
		get => _worktreeDialog;
		private set => SetProperty(ref _worktreeDialog, value);
	}

	private readonly BranchGroups? _groups;
	private string _switchPromptText = string.Empty;
	private CreateBranchDialogViewModel? _branchDialog;

	public CreateBranchDialogViewModel? BranchDialog
	{
		get => _branchDialog;
		private set => SetProperty(ref _branchDialog, value);
	}

	private bool CanStartOperation => _session is not null && !_isBusy;

	// ─────────────────────────────────────────────────────────────────
	// Loading
	// ─────────────────────────────────────────────────────────────────

	/// <summary>Connects the tab to a repository window.</summary>
	public void Attach(RepositorySession session)
	{
		if (_session is not null)
			_session.Changed -= OnRepositoryChanged;

		_session = session;
		// The lists are emptied with loaded: false before the new repository is read. The heading
		// and current name then read null rather than the old repository's values.
		ApplySnapshot(GitBranchSnapshot.Empty, [], loaded: false);
		Message = null;
		CloseSwitchPrompt();
		WorktreeDialog = null;
		BranchDialog = null;
		RaiseAllCanExecuteChanged();

		if (session is not null)
		{
			session.Changed += OnRepositoryChanged;
			// The refresh is not awaited here. Attach stays synchronous and failures are reported
			// through the message line inside the refresh.
			_ = RefreshAsync();
		}
	}

	/// <summary>Reloads the lists. Called when the references move and after our own commands.</summary>
	public Task RefreshAsync()
	{
		if (_refreshing)
		{
			// A refresh that arrives while the previous listing is still running must not
			// be lost — the listing relisted before a commit would then stand until the
			// next one — nor start a second pass. Running it back-to-back at the end keeps
			// the latest answer and reads git once per move rather than once per move per
			// concurrent request, which on a slow (network) worktree is what mounts up.
			_refreshPending = true;
			// The caller gets the task of the pass already running. That pass loops once more
			// because of the flag, so awaiting it also covers this request.
			return _refreshTask;
		}

		_refreshTask = RunRefreshAsync();
		return _refreshTask;
	}

	/// <summary>Loads the lists once, when the tab is first shown; later shows keep what is on screen.</summary>
	public Task EnsureLoadedAsync()
	{
		if (_refreshing)
			return _refreshTask;

		// Comparing with the session that last loaded means a newly attached repository loads on
		// its next show, while the same one keeps its lists.
		if (!ReferenceEquals(_loadedSession, _session))
			return RefreshAsync();

		return Task.CompletedTask;
	}

	/// <summary>
	/// How long the per-worktree change counts stay as they were the last time the
	/// repository asked for them. The working tree moves on every save; polling to pick
	/// those changes up would run one <c>git status</c> per worktree, each in a checkout
	/// that is often somewhere else on disk.
	/// </summary>
	private static readonly TimeSpan _worktreeCountInterval = TimeSpan.FromSeconds(15);

	/// <summary>
	/// Counts the changed files in every other listed worktree, a few at a time, and fills
	/// them in once the answers are in. Separate from the listing refresh because this is a
	/// <c>git status</c> in a worktree that is often somewhere else on disk.
	/// </summary>
	public Task RefreshWorktreeChangesAsync() => RefreshWorktreeChangesAsync(force: false);

	/// <summary>
	/// <paramref name="force"/> ignores how recently the counts were taken for this
	/// repository.
	/// </summary>
	public async Task RefreshWorktreeChangesAsync(bool force)
	{
		RepositorySession? session = _session;
		if (session is null
			|| (!force
				&& ReferenceEquals(session, _countedSession)
				&& Stopwatch.GetElapsedTime(_countedAt) < _worktreeCountInterval))
			return;
		// The time is stamped before counting starts, so a second call during a slow count finds a
		// fresh stamp and returns instead of starting another round.
		_countedSession = session;
		_countedAt = Stopwatch.GetTimestamp();

		// Only other worktrees with a checkout are counted: the current one, bare entries and
		// prunable ones are skipped. Those keep whatever count they already had.
		List<WorktreeItem> others = [.. Worktrees.Where(w => !w.IsCurrent && !w.Worktree.IsBare && !w.Worktree.IsPrunable)];

		// A few at a time: a repository with many worktrees would otherwise spawn one git
		// process per worktree in parallel, all at once on the ThreadPool. Bounded
		// concurrency keeps the same total work but spreads it out.
		using SemaphoreSlim slots = new(WorktreeCountParallelism);
		// Task.WhenAll returns results in the order of its inputs, so counts[i] belongs to
		// others[i] in the loop below.
		int?[] counts = await Task.WhenAll(others.Select(async w =>
		{
			// ConfigureAwait(false) keeps the waits and the git calls off the UI thread. Only the
			// assignments after the await of WhenAll touch the items.
			await slots.WaitAsync().ConfigureAwait(false);
			try
			{
				return await session.CountWorktreeChangesAsync(w.Path).ConfigureAwait(false);
			}
			finally
			{
				// The slot is released in finally, so a failing count cannot starve the others
				// waiting on the semaphore.
				slots.Release();
			}
		}));
		// If the window moved to another repository while counting, these answers belong to
		// worktrees no longer listed and are dropped.
		if (!ReferenceEquals(session, _session))
			return;

		for (int i = 0; i < others.Count; i++)
			others[i].ChangedCount = counts[i];
	}

	/// <summary>
	/// Switches to <paramref name="branch"/> — carrying changes along when they fit.
	/// A remote branch is created as a local tracking branch first. When tracked files
	/// would be overwritten, the dialog asks what to do.
	/// </summary>
	public async Task RequestSwitchAsync(BranchItem branch)
	{
		ArgumentNullException.ThrowIfNull(branch);
		RepositorySession? session = _session;
		if (session is null || _isBusy)
			return;

		// A remote branch becomes its local tracking name — switching to
		// "origin/main" would detach HEAD rather than check it out.
		BranchItem target = branch.IsRemote
			? LocalBranches.FirstOrDefault(b => b.Name == branch.LocalName) ?? branch
			: branch;

		// Switching replaces the working tree, which would throw away another
		// worktree's checkout and its unfinished work. Such a branch is opened in
		// that worktree instead.
		if (target.WorktreePath is string elsewhere)
		{
			LogWorktreeOpenRequested(elsewhere, target.Name);
			OpenRepositoryRequested?.Invoke(this, elsewhere);
			return;
		}

		// Nothing to do for the branch already checked out. This check comes after the worktree
		// check, so the current branch is never opened elsewhere.
		if (target.IsCurrent)
			return;

		StatusSnapshot status;
		try
		{
			status = await session.ReadStatusAsync();
		}
		catch (GitCommandFailedException exception)
		{
			LogStatusFailed(exception);
			ShowMessage(Localizer.Current["Op.StatusFailed"], isError: true);
			return;
		}
		// The status belongs to a repository the window has since left, so no prompt is shown for
		// it.
		if (!ReferenceEquals(session, _session))
			return;

		// A clean working tree switches straight away without asking.
		if (status.Entries.Length is 0)
		{
			await SwitchCoreAsync(target, stash: false);
			return;
		}

		// The switch waits here for Carry or Stash. Closing the prompt drops the target.
		_pendingSwitch = target;
		string countText = Localizer.Current.Plural("Count.Files", status.Entries.Length);
		SwitchPromptText = Localizer.Current.Format("Op.SwitchPrompt", countText, target.Name);
		LogSwitchPrompted(target.Name, status.Entries.Length);
		OnPropertyChanged(nameof(PendingSwitch));
		OnPropertyChanged(nameof(IsSwitchPromptOpen));
		RaiseAllCanExecuteChanged();
	}

	/// <summary>Opens <paramref name="worktree"/>'s own tab without touching any checkout.</summary>
	public void OpenWorktree(WorktreeItem worktree)
	{
		ArgumentNullException.ThrowIfNull(worktree);
		if (worktree.IsCurrent)
			return;

		LogWorktreeOpenRequested(worktree.Path, worktree.BranchText);
		OpenRepositoryRequested?.Invoke(this, worktree.Path);
	}

	/// <summary>
	/// <paramref name="from"/> is the branch the dialog starts from — the tip a new branch
	/// begins at — and null means the checked-out branch, or <c>HEAD</c>, which is what
	/// "New branch" offers.
	/// </summary>
	public void ShowBranchDialog(BranchItem? from)
	{
		if (_session is not { } session)
			return;

		// When no branch is given, start stays null and is passed as such to CreateBranchAsync.
		// The current name or "HEAD" is only what the dialog displays.
		string? start = from?.Name;
		BranchDialog = new CreateBranchDialogViewModel(
			start ?? _currentName ?? "HEAD",
			new HashSet<string>(LocalBranches.Select(static b => b.Name), StringComparer.Ordinal),
			async name => await RunForDialogAsync(
				Localizer.Current.Format("Op.CreatingBranch", name),
				() => Localizer.Current.Format("Op.BranchCreated", name),
				(r, ct) => r.CreateBranchAsync(name, start, ct)),
			close: () => BranchDialog = null);
	}

	public void ShowBranchDialogAt(string hash, string label)
	{
		if (_session is not { } session)
			return;

		BranchDialog = new CreateBranchDialogViewModel(
			label,
			new HashSet<string>(LocalBranches.Select(static b => b.Name), StringComparer.Ordinal),
			async name => await RunForDialogAsync(
				Localizer.Current.Format("History.CreatingBranch", name),
				() => Localizer.Current.Format("History.BranchCreated", name),
				(r, ct) => r.CreateBranchAtCommitAsync(name, hash, setUpstream: true, ct)),
			close: () => BranchDialog = null);
	}

	public Task CheckoutCommitAsync(string hash, string label) =>
		RunAsync(
			Localizer.Current.Format("History.CheckingOut", label),
			() => Localizer.Current.Format("History.CheckedOut", label),
			(session, ct) => session.CheckoutCommitAsync(hash, ct),
			showFailure: true);

	public Task ReplayCommitAsync(GitReplayKind kind, string hash, string label)
	{
		string keyDone = kind == GitReplayKind.CherryPick ? "History.CherryPicked" : "History.Reverted";
		string keyIn  = kind == GitReplayKind.CherryPick ? "History.CherryPicking" : "History.Reverting";
		return RunAsync(
			Localizer.Current.Format(keyIn, label),
			() => Localizer.Current.Format(keyDone, label),
			async (session, ct) =>
			{
				GitApplyResult result = await session.ReplayCommitAsync(kind, hash, cancellationToken: ct);
				// Conflicts get a counted message; any other failure passes git's own message
				// through.
				return result.Succeeded
					? GitOperationResult.Success
					: new GitOperationResult(
						GitOperationStatus.Failed,
						result.Status == GitApplyStatus.Conflicts
							? Localizer.Current.Format("History.ReplayConflicts", result.Conflicts.Count)
							: result.Message);
			});
	}

	public Task ResetToAsync(string hash, GitResetMode mode, string label) =>
		RunAsync(
			Localizer.Current.Format("History.Resetting", label),
			() => Localizer.Current.Format("History.ResetDone", label),
			(session, ct) => session.ResetAsync(hash, mode, true, ct),
			showFailure: true);

	/// <summary>
	/// <paramref name="from"/> is what the new branch should be seeded from; null means the
	/// checked-out branch, or <c>HEAD</c> when there is none.
	/// </summary>
	public void ShowWorktreeDialog(BranchItem? from)
	{
		RepositorySession? session = _session;
		if (session is null)
			return;

		string start = from?.Name ?? _currentName ?? "HEAD";

		string mainRoot = session.Location.WorkTreeRoot;

		WorktreeDialogViewModel dialog = new WorktreeDialogViewModel(
			mainRoot,
			[.. LocalBranches],
			[.. LocalBranches.Select(b => b.Name), .. RemoteBranches.Select(b => b.Name)],
			start,
			_folderPicker,
			request => RunForDialogAsync(
				Localizer.Current["Op.CreatingWorktree"],
				() => Localizer.Current["Op.WorktreeCreated"],
				(s, ct) => s.AddWorktreeAsync(request, ct)),
			OnWorktreeCreated,
			close: () => WorktreeDialog = null);

		// A local branch that is free to check out here is preselected as the existing
		// branch to use (git itself allows one checkout per branch).
		if (from is { IsRemote: false, IsCurrent: false } and { InOtherWorktree: false })
		{
			// The existing-branch mode is chosen before SelectedExisting is set, and the branch is
			// looked up by name in the dialog's own list.
			dialog.ModeIndex = 1;
			dialog.SelectedExisting = dialog.ExistingBranches
				.FirstOrDefault(b => b.Name == from.Name);
		}

		WorktreeDialog = dialog;
	}

	private void OnWorktreeCreated(string path, bool open)
	{
		LogWorktreeCreated(path, open);
		if (open)
			OpenRepositoryRequested?.Invoke(this, path);
		else
			ShowMessage(Localizer.Current.Format("Op.WorktreeCreatedAt", path), isError: false);
	}

	private async Task RunRefreshAsync()
	{
		_refreshing = true;
		try
		{
			do
			{
				// The flag is cleared at the start of each pass, not the end. A request that
				// arrives during the reads sets it again and forces one more pass.
				_refreshPending = false;

				// The session is re-read on every pass, so a pass started by Attach picks up the
				// new repository.
				RepositorySession? session = _session;
				if (session is null)
					return;

				GitBranchSnapshot snapshot;
				IReadOnlyList<GitWorktreeInfo> worktrees;
				try
				{
					snapshot = await session.ReadBranchesAsync();
					worktrees = await ReadWorktreesAsync(session);
				}
				catch (Exception exception) when (exception is GitCommandFailedException or InvalidDataException)
				{
					LogRefreshFailed(exception);
					ShowMessage(Localizer.Current["Op.BranchesFailed"], isError: true);
					// A failed read leaves the previous lists on screen and drops any pending
					// request.
					return;
				}

				// The repository may have been switched away while the listing was read.
				if (!ReferenceEquals(session, _session))
					continue;

				ApplySnapshot(snapshot, worktrees, loaded: true);
				_loadedSession = session;
				LogRefreshed(snapshot.Branches.Count, snapshot.CurrentBranch ?? "(detached)");
			}
			while (_refreshPending);
		}
		finally
		{
			// Cleared in finally, so an early return or a thrown read still lets the next
			// RefreshAsync start a pass.
			_refreshing = false;
		}
	}

	private async Task<IReadOnlyList<GitWorktreeInfo>> ReadWorktreesAsync(RepositorySession session)
	{
		try
		{
			return await session.ListWorktreesAsync();
		}
		catch (Exception exception) when (exception is GitCommandFailedException or InvalidDataException)
		{
			// On older git installs the worktree section stays empty rather than the tab failing.
			LogWorktreesFailed(exception);
			return [];
		}
	}

	/// <summary>
	/// Applies a listing built elsewhere — the changes tab folds <c>git branch</c> and
	/// <c>git worktree list</c> into the two reads it already makes on a refresh, so the
	/// lists cost no commands of their own there.
	/// </summary>
	public void Apply(GitBranchSnapshot snapshot, IReadOnlyList<GitWorktreeInfo> worktrees)
	{
		ArgumentNullException.ThrowIfNull(snapshot);
		ArgumentNullException.ThrowIfNull(worktrees);
		ApplySnapshot(snapshot, worktrees, loaded: true);
	}

	private void ApplySnapshot(
		GitBranchSnapshot snapshot,
		IReadOnlyList<GitWorktreeInfo> worktrees,
		bool loaded)
	{
		// A branch checked out in a *linked* worktree cannot be checked out here.
		Dictionary<string, GitWorktreeInfo> elsewhere = worktrees
			.Where(static w => !w.IsCurrent && w.Branch is not null)
			.GroupBy(static w => w.Branch!, StringComparer.Ordinal)
			.ToDictionary(static g => g.Key, static g => g.First(), StringComparer.Ordinal);

		// Evaluated once per rebuild.
		BranchGroups? groups = Groups;
		bool groupsKnown = groups?.HasGroups == true;

		Fill(LocalBranches, snapshot.Branches
			.Where(static b => !b.IsRemote)
			.Select(b => new BranchItem(b, elsewhere.GetValueOrDefault(b.Name), groups?.GroupOf(b.Name, isRemote: false), groupsKnown)));
		Fill(RemoteBranches, snapshot.Branches
			.Where(static b => b.IsRemote)
			.Select(b => new BranchItem(b, null, groups?.GroupOf(b.Name, isRemote: true), groupsKnown)));
		Tags = snapshot.Tags;
		// A rebuild keeps the counts already known: they describe that checkout's working
		// tree, and the signature only names the reference heads. Another checkout moving
		// is bounded at one refresh, rather than losing the badges on every reference move.
		Dictionary<string, int?> known = Worktrees.ToDictionary(static w => w.Path, static w => w.ChangedCount, StringComparer.OrdinalIgnoreCase);
		// A worktree not seen before starts with no count (null) until RefreshWorktreeChangesAsync
		// fills it in.
		Fill(Worktrees, worktrees.Select(w => new WorktreeItem(w, Groups?.GroupOf(w.Branch, isRemote: false)?.Tag()) { ChangedCount = known.GetValueOrDefault(w.Path) }));
		_current = snapshot.Current is { } current
			? LocalBranches.FirstOrDefault(b => b.Name == current.Name)
			: null;

		_currentName = loaded
			? snapshot.IsDetached ? Localizer.Current["Branches.Detached"] : snapshot.CurrentBranch
			: null;
		CurrentBranchLabel = Describe(snapshot, loaded);
		IsDetached = snapshot.IsDetached;
		// Every tip the listing carries, local and remote, once each.
		AllTips = [.. snapshot.Branches.Select(static b => b.CommitHash).Where(static h => h.Length > 0).Distinct(StringComparer.Ordinal)];
		// The tips are sorted so the signature does not depend on listing order. For example, tips
		// "b2" and "a1" with HEAD detached give "a1 b2 detached".
		_tipsSignature = string.Join(
			' ',
			AllTips.Order(StringComparer.Ordinal))
			+ (snapshot.IsDetached ? " detached" : string.Empty);

		OnPropertyChanged(nameof(CurrentBranchLabel));
		OnPropertyChanged(nameof(CurrentBranchName));
		OnPropertyChanged(nameof(HasCurrentBranch));
		OnPropertyChanged(nameof(HasCurrentCounters));
		OnPropertyChanged(nameof(CurrentAheadText));
		OnPropertyChanged(nameof(CurrentBehindText));
		OnPropertyChanged(nameof(CurrentHasAhead));
		OnPropertyChanged(nameof(CurrentHasBehind));
		OnPropertyChanged(nameof(Tags));
		OnPropertyChanged(nameof(AllTips));
		OnPropertyChanged(nameof(IsDetached));
		OnPropertyChanged(nameof(TipsSignature));
		Refreshed?.Invoke(this, EventArgs.Empty);
	}

	private static void Fill<T>(ObservableCollection<T> target, IEnumerable<T> items)
	{
		target.Clear();
		foreach (T item in items)
			target.Add(item);
	}

	private static string? Describe(GitBranchSnapshot snapshot, bool loaded)
	{
		if (!loaded)
			return null;
		if (snapshot.IsDetached)
			return Localizer.Current["Branches.Detached"];

		// A throwaway BranchItem with no worktree and no group is built only to reuse its
		// ahead/behind badge text.
		string badge = snapshot.Current is { } current
			? new BranchItem(current, null, null, false).Badge
			: string.Empty;
		// With no upstream counters the label is just the branch name; otherwise it is, for
		// example, "main ↑2".
		return badge.Length is 0 ? snapshot.CurrentBranch : $"{snapshot.CurrentBranch} {badge}";
	}

	private void OnRepositoryChanged(object? sender, RepositoryChangedEventArgs e)
	{
		// Staging, editing and reverting are the status tab's business; only the references,
		// the remote-tracking refs and the worktree list are listed here.
		if (!e.Affects(RepositoryChangeKinds.Refs | RepositoryChangeKinds.Config))
			return;

		// The refresh state flags are plain fields with no locking, so every refresh request is
		// posted onto the UI dispatcher.
		_ui.Post(() => _ = RefreshAsync());
	}

	// ─────────────────────────────────────────────────────────────────
	// Switching branches
	// ─────────────────────────────────────────────────────────────────

	private void CloseSwitchPrompt()
	{
		if (_pendingSwitch is null)
			return;

		_pendingSwitch = null;
		OnPropertyChanged(nameof(PendingSwitch));
		OnPropertyChanged(nameof(IsSwitchPromptOpen));
		RaiseAllCanExecuteChanged();
	}

	private async Task ResolveSwitchAsync(bool stash)
	{
		// The target is taken before the prompt closes, because closing clears _pendingSwitch.
		BranchItem? target = _pendingSwitch;
		CloseSwitchPrompt();
		if (target is not null)
			await SwitchCoreAsync(target, stash);
	}

	private async Task SwitchCoreAsync(BranchItem target, bool stash)
	{
		// The stash message and the "stayed on" text name the branch being left. When there is
		// none, they name HEAD.
		string from = _current?.Name ?? "HEAD";
		string stashMessage = "graft: " + from;
		bool stashed = false;

		await RunAsync(
			Localizer.Current.Format("Op.Switching", target.Name),
			() => stashed
				? Localizer.Current.Format("Op.SwitchedStashed", target.LocalName, stashMessage)
				: target.IsRemote
					? Localizer.Current.Format("Op.SwitchedRemote", target.LocalName, target.Name)
					: Localizer.Current.Format("Op.Switched", target.Name),
			async (session, ct) =>
			{
				if (stash)
				{
					GitOperationResult stashResult = await session.StashChangesAsync(stashMessage, ct);

					// "Nothing to stash" (the changes vanished between the prompt and the
					// click) is not a failure — carry along whatever is left.
					if (!stashResult.Succeeded && stashResult.Status is not GitOperationStatus.NoChanges)
						return stashResult;
					// stashed is true only when something was actually stashed, so the messages
					// mention a stash only if one exists.
					stashed = stashResult.Succeeded;
				}

				GitOperationResult result = await session.SwitchBranchAsync(target.Branch, ct);
				if (result.Succeeded)
					return result;

				string blocked = result.Status == GitOperationStatus.BlockedByLocalChanges
					? Localizer.Current.Format("Op.SwitchBlocked", target.Name)
					: result.Message ?? Localizer.Current.Format("Op.SwitchFailed", target.Name);

				// A failed switch keeps its status and replaces only the message. The message
				// tells the user they stayed on the old branch and, if stashed, where their
				// changes went.
				return result with
				{
					Message = stashed
						? blocked + " " + Localizer.Current.Format("Op.StayedStashed", stashMessage, from)
						: blocked + " " + Localizer.Current.Format("Op.Stayed", from),
				};
			});
	}

	private async Task FetchAsync() => await RunAsync(
		"Fetch…",
		() => Localizer.Current["Op.Fetched"],
		(s, ct) => s.FetchAsync(ct));

	private async Task PullAsync() => await RunAsync(
		"Pull…",
		() => Localizer.Current["Sync.Pulled"],
		(s, ct) => ApplyAsync(s.PullMergeAsync(ct)));

	private async Task FastForwardAsync() => await RunAsync(
		"Fast-forward…",
		() => Localizer.Current["Sync.FastForwarded"],
		(s, ct) => s.PullAsync(ct));

	/// <summary>
	/// Merges <paramref name="branch"/> into the checked-out one.
	/// Conflicts are not resolved here: they stand until taken to the change tab.
	/// </summary>
	public Task MergeIntoCurrentAsync(BranchItem branch)
	{
		ArgumentNullException.ThrowIfNull(branch);
		return RunAsync(
			Localizer.Current.Format("Sync.Merging", branch.Name),
			() => Localizer.Current.Format("Sync.Merged", branch.Name),
			(s, ct) => ApplyAsync(s.MergeAsync(branch.Name, ct)));
	}

	/// <summary>Maps a <see cref="GitApplyResult"/> onto a <see cref="GitOperationResult"/> so pull and merge share the same success/failure/busy paths.</summary>
	private static async Task<GitOperationResult> ApplyAsync(Task<GitApplyResult> operation)
	{
		GitApplyResult result = await operation;
		// NothingToDo counts as success. RunAsync then shows the caller's success text, not
		// result.Message.
		return result.Status switch
		{
			GitApplyStatus.Done      => GitOperationResult.Success,
			GitApplyStatus.NothingToDo => new(GitOperationStatus.Succeeded, result.Message),
			GitApplyStatus.Conflicts   => new(GitOperationStatus.Failed, Localizer.Current.Format("Sync.Conflicts", result.Conflicts.Count)),
			_                          => new(GitOperationStatus.Failed, result.Message),
		};
	}

	private async Task PushAsync() => await RunAsync(
		"Push…",
		() => Localizer.Current["Op.Pushed"],
		(s, ct) => s.PushAsync(ct));

	private async Task<GitOperationResult> RunForDialogAsync(
		string busyText,
		Func<string> successMessage,
		Func<RepositorySession, CancellationToken, Task<GitOperationResult>> operation)
	{
		// RunAsync returns null when there is no session or an operation is already running. The
		// dialog then receives an ordinary failure instead of null.
		return await RunAsync(busyText, successMessage, operation, showFailure: false)
			?? new GitOperationResult(GitOperationStatus.Failed, Localizer.Current["Op.Failed"]);
	}

	/// <summary>
	/// Runs a command on the session and reloads the lists afterwards.
	/// The outcome shows in this tab's message line.
	/// </summary>
	private async Task<GitOperationResult?> RunAsync(
		string busyText,
		Func<string> successMessage,
		Func<RepositorySession, CancellationToken, Task<GitOperationResult>> operation,
		bool showFailure = true)
	{
		RepositorySession? session = _session;
		// Only one command runs at a time. A second call while busy returns null without touching
		// state.
		if (session is null || _isBusy)
			return null;

		using CancellationTokenSource cancellation = new();
		// Stored so CancelOperationCommand can reach the token. It is cleared in finally before
		// the source is disposed at the end of the using.
		_operationCancellation = cancellation;
		BusyText = busyText;
		IsBusy = true;

		GitOperationResult? result = null;
		try
		{
			result = await operation(session, cancellation.Token);
			LogOperation(busyText, result.Status);
			// The success text is computed only on success, after the operation completed.
			if (result.Succeeded)
				ShowMessage(successMessage(), isError: false);
			else if (showFailure)
				ShowMessage(result.Message ?? Localizer.Current["Op.Failed"], isError: true);

		}
		catch (OperationCanceledException)
		{
			LogCancelled(busyText);
			ShowMessage(Localizer.Current["Op.Cancelled"], isError: false);

		}
		catch (Exception exception) when (exception is InvalidOperationException or Win32Exception)
		{
			LogOperationFailed(busyText, exception);
			ShowMessage(Localizer.Current["Op.GitFailed"], isError: true);
		}
		finally
		{
			// Cleared in finally so a failed or cancelled command never leaves the tab stuck busy.
			_operationCancellation = null;
			IsBusy = false;
			BusyText = null;
		}

		// The lists reload after every command while the window still shows this repository.
		if (ReferenceEquals(session, _session))
			await RefreshAsync();
		return result;
	}

	private void ShowMessage(string message, bool isError)
	{
		// The error flag is set before the text, so the message never shows briefly with the
		// previous styling.
		IsMessageError = isError;
		Message = message;
	}

	private void RaiseAllCanExecuteChanged()
	{
		FetchCommand.RaiseCanExecuteChanged();
		PullCommand.RaiseCanExecuteChanged();
		FastForwardCommand.RaiseCanExecuteChanged();
		PushCommand.RaiseCanExecuteChanged();
		CancelOperationCommand.RaiseCanExecuteChanged();
		CarrySwitchCommand.RaiseCanExecuteChanged();
		StashSwitchCommand.RaiseCanExecuteChanged();
	}

	// ─────────────────────────────────────────────────────────────────
	// Diagnostics
	// ─────────────────────────────────────────────────────────────────

	[LoggerMessage(
		EventId = 8250,
		EventName = "Gui.BranchesRefreshed",
		Level = LogLevel.Debug,
		Message = "Branches loaded: {Count} branches, current {Current}")]
	private partial void LogRefreshed(int count, string current);

	[LoggerMessage(
		EventId = 8251,
		EventName = "Gui.BranchesRefreshFailed",
		Level = LogLevel.Warning,
		Message = "Branches could not be read")]
	private partial void LogRefreshFailed(Exception exception);

	[LoggerMessage(
		EventId = 8252,
		EventName = "Gui.BranchOperationDone",
		Level = LogLevel.Information,
		Message = "Branch operation «{Operation}» finished: {Status}")]
	private partial void LogOperation(string operation, GitOperationStatus status);

	[LoggerMessage(
		EventId = 8253,
		EventName = "Gui.BranchOperationCancelled",
		Level = LogLevel.Information,
		Message = "Branch operation «{Operation}» was cancelled")]
	private partial void LogCancelled(string operation);

	[LoggerMessage(
		EventId = 8254,
		EventName = "Gui.BranchOperationFailed",
		Level = LogLevel.Error,
		Message = "Branch operation «{Operation}» could not run")]
	private partial void LogOperationFailed(string operation, Exception exception);

	[LoggerMessage(
		EventId = 8255,
		EventName = "Gui.SwitchPrompted",
		Level = LogLevel.Information,
		Message = "Switch to {Branch} asks what to do with {FileCount} changed files")]
	private partial void LogSwitchPrompted(string branch, int fileCount);

	[LoggerMessage(
		EventId = 8256,
		EventName = "Gui.SwitchStatusFailed",
		Level = LogLevel.Warning,
		Message = "Status before a branch switch could not be read")]
	private partial void LogStatusFailed(Exception exception);

	[LoggerMessage(
		EventId = 8257,
		EventName = "Gui.WorktreeOpenRequested",
		Level = LogLevel.Information,
		Message = "Opening work tree {Path} (branch {Branch})")]
	private partial void LogWorktreeOpenRequested(string path, string branch);

	[LoggerMessage(
		EventId = 8258,
		EventName = "Gui.WorktreesFailed",
		Level = LogLevel.Warning,
		Message = "Work trees could not be listed (git older than 2.36?)")]
	private partial void LogWorktreesFailed(Exception exception);

	[LoggerMessage(
		EventId = 8259,
		EventName = "Gui.WorktreeCreated",
		Level = LogLevel.Information,
		Message = "Work tree created at {Path}, open after creating: {Open}")]
	private partial void LogWorktreeCreated(string path, bool open);
}
