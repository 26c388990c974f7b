/*
 * Drives the pull request pane. Attaching a session or refreshing connects to the hosting provider
 * and lists pull requests into a master list, which is then filtered into Items by the filter
 * index. Selecting a pull request loads its changed files and comments. Selecting a file either
 * turns its patch into diff lines or, for structured files, reads an asset diff between the remote
 * target branch and the head. Each async load (list, details, asset) captures its own generation
 * counter and drops its result once a newer load has started, so only the latest request writes
 * state. The composer builds a new pull request from the current branch of the shared branches
 * view model, and a successful create refreshes the list and selects the new pull request.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Graft.Application.Hosting;
using Graft.Application.Repositories;
using Graft.Core.Git;
using Graft.Core.Model;
using Graft.Gui.Localization;
using Graft.Gui.Mvvm;
using Graft.Hosting;
using Graft.Hosting.Providers;
using Microsoft.Extensions.Logging;

namespace Graft.Gui.ViewModels;

/// <summary>GitHubのプルリクエスト節 (GitK タブ左縁の最下部スタック)。取得 → フィルター → 選択して変更を見る → 返信。</summary>
public sealed partial class PullRequestsViewModel : ViewModelBase
{
    private readonly RepositoryHosting _hosting;
    private readonly BranchesViewModel _branches;
    private readonly ILogger<PullRequestsViewModel> _logger;
    private RepositorySession? _session;
    private string? _assetMessage;
    private bool _isAssetFile;
    private string? _replyProblem;
    private bool _isSendingReply;
    private int _filterIndex;
    private bool _isLoading;
    private string? _problem;
    private string? _notice;
    private PullRequestItem? _selected;
    private bool _isComposerOpen;
    private bool _newDraft;
    /// <summary>
    /// Bumped by every RefreshAsync. The list awaits and the status loop compare against it, so a
    /// stale refresh stops writing.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Bumped by every LoadDetailsAsync, so only the latest selection fills Files and Comments.
    /// </summary>
    private int _detailGeneration;
    private PullRequestFileItem? _selectedFile;
    private int _detailViewIndex;
    private bool _isLoadingDetails;
    private string? _detailProblem;
    /// <summary>
    /// Every listed pull request, unfiltered. Items is the filtered view that ApplyFilter rebuilds,
    /// and the three counts read from this list.
    /// </summary>
    private readonly List<PullRequestItem> _all = [];
    /// <summary>
    /// Same no-remote value that RefreshAsync assigns when no session is attached, used until a
    /// real connection arrives.
    /// </summary>
    private HostingConnection _connection = new(HostingConnectionStatus.NoRemote, null, null, null, null, null);
    private string _reply = string.Empty;
    private AssetDiffCards _assetCards = AssetDiffCards.Empty;
    private string _newTitle = string.Empty;
    private string _newBody = string.Empty;
    /// <summary>
    /// Placeholder base until OpenComposer picks one from BaseBranches.
    /// </summary>
    private string _newBase = "main";
    private IReadOnlyList<DiffLineItem> _patchLines = [];

    public ObservableCollection<PullRequestItem> Items { get; } = [];

    public ObservableCollection<PullRequestFileItem> Files { get; } = [];
    public ObservableCollection<PullRequestCommentItem> Comments { get; } = [];

    /// <summary>
    /// The commands' can-execute predicates read fields whose setters, or RaiseConnection, re-raise
    /// the matching command when those fields change.
    /// </summary>
    public PullRequestsViewModel(RepositoryHosting hosting, BranchesViewModel branches, ILogger<PullRequestsViewModel> logger)
    {
        _hosting = hosting;
        _branches = branches;
        _logger = logger;
        // Refresh is enabled only while a session is attached; Attach re-raises it after storing
        // the session.
        RefreshCommand = new AsyncRelayCommand(RefreshAsync, () => _session is not null);
        OpenComposerCommand = new RelayCommand(OpenComposer,
            () => _connection.IsReady && _branches.CurrentBranchName is not null);
        // The branches often load after the connection, so the composer is re-checked when the current branch changes.
        _branches.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(BranchesViewModel.CurrentBranchName))
                OpenComposerCommand.RaiseCanExecuteChanged();
        };
        CancelComposerCommand = new RelayCommand(() => IsComposerOpen = false);
        CreateCommand = new AsyncRelayCommand(CreateAsync,
            () => _connection.IsReady && !string.IsNullOrWhiteSpace(_newTitle));
        // Sending is also blocked while a send is in flight, through the flag that SendReplyAsync
        // sets and clears around its call.
        SendReplyCommand = new AsyncRelayCommand(SendReplyAsync,
            () => _connection.IsReady && _selected is not null && !_isSendingReply && !string.IsNullOrWhiteSpace(_reply));
    }

    public AsyncRelayCommand RefreshCommand { get; }

    /// <summary>新規プルリクエストの書式を開く。連携済みのときだけ。</summary>
    public RelayCommand OpenComposerCommand { get; }

    /// <summary>書式を閉じて一覧に戻す。</summary>
    public RelayCommand CancelComposerCommand { get; }

    /// <summary>入力中のプルリクエストを作成する。</summary>
    public AsyncRelayCommand CreateCommand { get; }

    /// <summary>
    /// 0 shows all, 1 only pull requests by the signed-in account, 2 only drafts; any other
    /// non-negative value falls to the show-all case in ApplyFilter. Negative values are ignored,
    /// which keeps the previous filter.
    /// </summary>
    public int FilterIndex
    {
        get => _filterIndex;
        set { if (value >= 0 && SetProperty(ref _filterIndex, value)) ApplyFilter(); }
    }

    /// <summary>フィルター割り当ての件数 (開いているもの一式 / 自分が作成 / 下書き)。</summary>
    public int OpenCount => _all.Count;
    /// <summary>
    /// Goes through IsMine, which needs a signed-in account, so it is zero while there is none.
    /// </summary>
    public int MineCount => _all.Count(IsMine);
    public int DraftCount => _all.Count(p => p.IsDraft);

    public string RepositoryText
    {
        get
        {
            // With no remote the text is empty. For a remote path P it is P without an account, or
            // "P · provider" with one.
            var remote = _connection.Remote;
            if (remote is null)
                return string.Empty;
            var account = _connection.Account;
            return account is null ? remote.Path : $"{remote.Path} · {account.Provider}";
        }
    }

    /// <summary>サインイン済みのアカウント名。未サインインなら空。</summary>
    public string? AccountLogin => _connection.Account?.Login;

    /// <summary>サインイン先のリポジトリ。「どのアカウントでどのリポジトリに見えているか」を画面に残す。</summary>
    public string? AccountRepository
    {
        get
        {
            var remote = _connection.Remote;
            return remote is null ? null : $"{remote.Host}/{remote.Path}";
        }
    }

    /// <summary>サインイン済みかどうか。サインインしていないときはリポジトリ行自体を出さない。</summary>
    public bool HasAccount => _connection.Account is not null;

    /// <summary>サインイン済みであることを示す表示文。未サインインなら空。読み取り専用なので、ここGUIから「サインアウト」などのケアには触らない。</summary>
    public string SignedInText
    {
        get
        {
            var account = _connection.Account;
            return account is null ? string.Empty : Localizer.Current.Format("Status.SignedIn", account.Login, account.Host);
        }
    }

    /// <summary>リポジトリと資格証明が揃っているか。</summary>
    public bool IsConnected => _connection.IsReady;

    public bool IsLoading
    {
        get => _isLoading;
        private set => SetProperty(ref _isLoading, value);
    }

    /// <summary>取得で分かった理由。正常 / 未測定と分け、未取得・料理なし・Fork 元不存在などを、ふりをした結果ではなく名前で返す。</summary>
    public string? Problem
    {
        get => _problem;
        private set
        {
            // Visibility of the list, the detail and the select hint all depend on whether a
            // problem is set, so they are raised together.
            if (SetProperty(ref _problem, value))
            {
                OnPropertyChanged(nameof(HasProblem));
                OnPropertyChanged(nameof(IsListVisible));
                OnPropertyChanged(nameof(ShowDetail));
                OnPropertyChanged(nameof(ShowSelectHint));
            }
        }
    }

    public bool HasProblem => _problem is not null;

    /// <summary>理由があるときは結果ふうの一覧を出さない。</summary>
    public bool IsListVisible => _problem is null;

    /// <summary>連携はあるが、プルリクエスト料理の資格証明が要る。</summary>
    public bool NeedsAccount => HostingSectionState.NeedsAccount(_connection);

    /// <summary>
    /// True only when no problem is set, no load is running and the filter leaves nothing. Because
    /// it is computed, ApplyFilter and RefreshAsync raise it explicitly.
    /// </summary>
    public bool IsEmpty => _problem is null && !_isLoading && Items.Count == 0;

    /// <summary>ここでの操作の結果・失敗。書き込み系は受け取った本文を出さず、件数・識別番号に留める。</summary>
    public string? Notice
    {
        get => _notice;
        private set
        {
            if (SetProperty(ref _notice, value))
                OnPropertyChanged(nameof(HasNotice));
        }
    }

    public bool HasNotice => _notice is not null;

    public PullRequestItem? SelectedPullRequest
    {
        get => _selected;
        set
        {
            // Any change, including to null, starts a detail load without awaiting it; the detail
            // generation check makes the last selection win.
            if (SetProperty(ref _selected, value))
            {
                OnPropertyChanged(nameof(HasSelection));
                OnPropertyChanged(nameof(Description));
                OnPropertyChanged(nameof(ShowDetail));
                OnPropertyChanged(nameof(ShowSelectHint));
                _ = LoadDetailsAsync();
            }
        }
    }

    public bool HasSelection => _selected is not null;

    public bool ShowDetail => _selected is not null && !_isComposerOpen;
    /// <summary>
    /// The hint shows only when nothing is selected, the composer is closed and no list problem
    /// hides the list.
    /// </summary>
    public bool ShowSelectHint => _selected is null && !_isComposerOpen && _problem is null;

    /// <summary>
    /// Falls back to localized text both when nothing is selected and when the selected pull
    /// request has no description.
    /// </summary>
    public string Description => _selected?.Info.Description ?? Localizer.Current["PullRequests.NoDescription"];

    public bool IsAssetFile
    {
        get => _isAssetFile;
        // HasNoPatch depends on this flag as well as on the patch, so it is raised alongside
        // IsTextFile.
        private set { if (SetProperty(ref _isAssetFile, value)) { OnPropertyChanged(nameof(HasNoPatch)); OnPropertyChanged(nameof(IsTextFile)); } }
    }

    public bool IsTextFile => !_isAssetFile;

    public AssetDiffCards AssetCards
    {
        get => _assetCards;
        private set => SetProperty(ref _assetCards, value);
    }

    public string? AssetMessage
    {
        get => _assetMessage;
        private set => SetProperty(ref _assetMessage, value);
    }

    /// <summary>
    /// Bumped by every LoadAssetDiffAsync, so a quicker later file selection is not overwritten by
    /// a slower earlier read.
    /// </summary>
    private int _assetGeneration;

    private async Task LoadAssetDiffAsync(PullRequestFileItem? file)
    {
        // Clearing happens before the early checks, so the previous file's cards disappear even
        // when the new file is not structured.
        var generation = ++_assetGeneration;
        AssetCards = AssetDiffCards.Empty;
        AssetMessage = null;
        // Missing session, missing selection or a non-structured path all fall back to the text
        // patch view.
        if (file is null || _session is not { } session || _selected is not { } selected
            || !session.IsStructured(file.File.Path))
        {
            IsAssetFile = false;
            return;
        }

        IsAssetFile = true;
        AssetMessage = Localizer.Current["PullRequests.AssetLoading"];
        // The base is the remote-tracking target branch, for example "origin/main" for target
        // "main". The head prefers the recorded head SHA and otherwise uses the remote source
        // branch.
        var baseSpec = "origin/" + selected.Info.TargetBranch;
        var headSpec = selected.Info.HeadSha ?? "origin/" + selected.Info.SourceBranch;
        var view = await session.ReadRevisionsFileDiffAsync(baseSpec, headSpec, file.File.Path);
        // A newer file selection has taken over, so this result is dropped.
        if (generation != _assetGeneration)
            return;
        if (view.Asset?.Diff is { } diff)
        {
            AssetCards = AssetDiffCards.Build(diff, view.Asset.Terms);
            AssetMessage = view.Message;
        }
        else
        {
            // An LFS view without a diff gets the localized not-fetched message; any other view
            // without a diff shows its own message.
            AssetMessage = view.Kind == FileDiffViewKind.Lfs
                ? Localizer.Current["PullRequests.AssetNotFetched"]
                : view.Message;
        }
    }

    public string Reply
    {
        get => _reply;
        set
        {
            // The send command's predicate reads the reply text, so every edit re-evaluates it.
            if (SetProperty(ref _reply, value))
                SendReplyCommand.RaiseCanExecuteChanged();
        }
    }

    public string? ReplyProblem
    {
        get => _replyProblem;
        private set
        {
            if (SetProperty(ref _replyProblem, value))
                OnPropertyChanged(nameof(HasReplyProblem));
        }
    }

    public bool HasReplyProblem => _replyProblem is not null;

    public AsyncRelayCommand SendReplyCommand { get; }

    private async Task SendReplyAsync()
    {
        // The item and the connection are captured before awaiting, so the comment goes to the
        // pull request that was selected when sending started.
        var item = _selected;
        if (item is null || !_connection.IsReady)
            return;
        var connection = _connection;
        _isSendingReply = true;
        SendReplyCommand.RaiseCanExecuteChanged();
        try
        {
            // The command predicate already rejects whitespace-only replies, and the text sent is
            // trimmed.
            var result = await connection.Provider.AddCommentAsync(
                connection.Token, connection.Remote, item.Info.Number, _reply.Trim(), CancellationToken.None);
            if (result.Failure is { } failure)
            {
                ReplyProblem = failure.Message; // 入力を残すので打ち直さずに済む。
                return;
            }

            // Only success clears the error and the input.
            ReplyProblem = null;
            Reply = string.Empty;
            // The new comment is appended locally only when the same item is still selected.
            // Otherwise LoadDetailsAsync has already refilled Comments for another pull request.
            if (ReferenceEquals(item, _selected)) // 取得済みの再取得を待たず、GO4 が運用で確認するときの即時性。
                Comments.Add(new PullRequestCommentItem(result.Value, DateTimeOffset.Now));
        }
        finally
        {
            // Reset in finally, so a thrown provider call cannot leave sending permanently
            // disabled.
            _isSendingReply = false;
            SendReplyCommand.RaiseCanExecuteChanged();
        }
    }

    public int DetailViewIndex
    {
        get => _detailViewIndex;
        set
        {
            // 0 is files, 1 is comments and 2 is description; negative values are ignored and keep
            // the current view.
            if (value >= 0 && SetProperty(ref _detailViewIndex, value))
            {
                OnPropertyChanged(nameof(IsFilesView));
                OnPropertyChanged(nameof(IsCommentsView));
                OnPropertyChanged(nameof(IsDescriptionView));
            }
        }
    }

    public bool IsFilesView => _detailViewIndex == 0;
    public bool IsCommentsView => _detailViewIndex == 1;
    public bool IsDescriptionView => _detailViewIndex == 2;

    public bool IsLoadingDetails
    {
        get => _isLoadingDetails;
        private set => SetProperty(ref _isLoadingDetails, value);
    }

    /// <summary>詳細の取得の部分的な失敗。差分とコメントは独立に取るので、片方が取れなくても取れた方は出す。一覧の <see cref="Problem"/> とは独立している。</summary>
    public string? DetailProblem
    {
        get => _detailProblem;
        private set { if (SetProperty(ref _detailProblem, value)) OnPropertyChanged(nameof(HasDetailProblem)); }
    }

    public bool HasDetailProblem => _detailProblem is not null;

    public PullRequestFileItem? SelectedFile
    {
        get => _selectedFile;
        set
        {
            if (SetProperty(ref _selectedFile, value))
            {
                // A file without a patch gets an empty line list, which, together with
                // IsAssetFile, drives HasNoPatch.
                PatchLines = value?.File.Patch is { } patch
                    ? DiffLineItem.From(GitFileDiff.FromPatch(patch).Hunks)
                    : [];
                OnPropertyChanged(nameof(HasNoPatch));
                // The asset read runs in the background and, by its own generation check, turns
                // IsAssetFile on or off for this file.
                _ = LoadAssetDiffAsync(value);
            }
        }
    }

    public IReadOnlyList<DiffLineItem> PatchLines
    {
        get => _patchLines;
        private set => SetProperty(ref _patchLines, value);
    }

    /// <summary>
    /// Structured files show cards instead, so the no-patch note appears only for a selected text
    /// file without a patch.
    /// </summary>
    public bool HasNoPatch => _selectedFile is not null && _selectedFile.File.Patch is null && !_isAssetFile;

    public bool IsComposerOpen
    {
        get => _isComposerOpen;
        private set
        {
            if (SetProperty(ref _isComposerOpen, value))
            {
                OnPropertyChanged(nameof(ShowDetail));
                OnPropertyChanged(nameof(ShowSelectHint));
            }
        }
    }

    public string NewHead => _branches.CurrentBranchName ?? string.Empty;

    public string NewTitle
    {
        get => _newTitle;
        // Null becomes empty, and each title change re-evaluates whether Create can run.
        set { if (SetProperty(ref _newTitle, value ?? string.Empty)) CreateCommand.RaiseCanExecuteChanged(); }
    }

    public string NewBody
    {
        get => _newBody;
        set => SetProperty(ref _newBody, value ?? string.Empty);
    }

    public string NewBase
    {
        get => _newBase;
        set => SetProperty(ref _newBase, value ?? string.Empty);
    }

    public bool NewDraft
    {
        get => _newDraft;
        set => SetProperty(ref _newDraft, value);
    }

    /// <summary>取り込み先の候補 — 作業ブランチ (<see cref="NewHead"/>) を除いたローカルブランチ。</summary>
    public IReadOnlyList<string> BaseBranches
    {
        get
        {
            // Recomputed on every read, so OpenComposer raises its change when opening. For
            // example, local branches main and feature with feature checked out give [main].
            return [.. _branches.LocalBranches.Select(b => b.Name)
                .Where(n => n != _branches.CurrentBranchName)];
        }
    }

    /// <summary>
    /// Resets the composer and notice, re-enables Refresh for the new session, and starts a refresh
    /// without awaiting it.
    /// </summary>
    public void Attach(RepositorySession? session)
    {
        _session = session;
        IsComposerOpen = false;
        Notice = null;
        RefreshCommand.RaiseCanExecuteChanged();
        _ = RefreshAsync();
    }

    public async Task RefreshAsync()
    {
        // Each refresh takes a new generation; any older refresh still awaiting sees the mismatch
        // and stops writing.
        var generation = ++_generation;
        var session = _session;
        // The list and the selection are cleared at once. Setting the selection to null also
        // starts a detail load that empties the detail lists.
        _all.Clear();
        Items.Clear();
        SelectedPullRequest = null;
        if (session is null)
        {
            // With no session the pane resets to the no-repository state without calling the
            // hosting service. This refresh is the newest, so it clears the loading flag and raises
            // the emptied counts that an older refresh, still awaiting, no longer will.
            _connection = new HostingConnection(HostingConnectionStatus.NoRemote, null, null, null, null, null);
            Problem = null;
            IsLoading = false;
            RaiseConnection();
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(OpenCount));
            OnPropertyChanged(nameof(MineCount));
            OnPropertyChanged(nameof(DraftCount));
            return;
        }

        IsLoading = true;
        try
        {
            var connection = await _hosting.ConnectAsync(session, CancellationToken.None);
            // A newer refresh or Attach started during the connect, so this one leaves all state
            // to it.
            if (generation != _generation)
                return;
            _connection = connection;
            RaiseConnection();
            // Explain turns the connection state into a message, or null. A connection that is not
            // ready keeps that message and stops before listing.
            Problem = HostingSectionState.Explain(connection);
            if (!connection.IsReady)
                return;
            var list = await connection.Provider.ListPullRequestsAsync(connection.Token, connection.Remote, CancellationToken.None);
            if (generation != _generation)
                return;
            // Logs -1 when the call returned no list.
            LogListed(list.Value?.Count ?? -1);
            if (list.Failure is { } failure)
            {
                Problem = failure.Message;
                return;
            }

            var now = DateTimeOffset.Now;
            // One timestamp is shared by every row, so times shown relative to it stay consistent
            // within the list.
            _all.AddRange(list.Value!.Select(p => new PullRequestItem(p, now)));
            ApplyFilter();
            // Checks and reviews are fetched afterwards, row by row, so the list appears before
            // they arrive.
            _ = LoadStatusesAsync(connection, generation);
        }
        finally
        {
            // Only the newest refresh clears the loading flag and raises the counts; a stale
            // refresh leaves both to the newer one.
            if (generation == _generation)
            {
                IsLoading = false;
                OnPropertyChanged(nameof(IsEmpty));
                OnPropertyChanged(nameof(OpenCount));
                OnPropertyChanged(nameof(MineCount));
                OnPropertyChanged(nameof(DraftCount));
            }
        }
    }

    /// <summary>チェック欄・レビュー欄は一覧を出した後で、行ごとに取る。マージが遅い料理でも一覧を止めない。</summary>
    private async Task LoadStatusesAsync(HostingConnection connection, int generation)
    {
        // Enumerates a copy because a new refresh clears _all while this loop is awaiting; the
        // generation checks then end the loop.
        foreach (var item in _all.ToList())
        {
            if (generation != _generation)
                return;
            // Checks and then reviews are awaited in sequence for each row.
            var checks = await connection.Provider.GetChecksAsync(connection.Token, connection.Remote, item.Info, CancellationToken.None);
            var reviews = await connection.Provider.GetReviewsAsync(connection.Token, connection.Remote, item.Info.Number, CancellationToken.None);
            if (generation != _generation)
                return;
            // A missing value falls back to no checks or zero reviews, so every row still gets a
            // status.
            item.SetChecks(checks.Value ?? ChecksSummary.None);
            item.SetReviews(reviews.Value ?? new PullRequestReviews(0, false));
        }
    }

    private async Task LoadDetailsAsync()
    {
        // Clearing runs on every selection change, including to null, before the selection is
        // read.
        var generation = ++_detailGeneration;
        Files.Clear();
        Comments.Clear();
        ReplyProblem = null;
        SendReplyCommand.RaiseCanExecuteChanged();
        SelectedFile = null;
        DetailProblem = null;
        var item = _selected;
        // Clearing happens before this check, so deselecting or losing the connection always
        // leaves empty detail lists, and no busy flag from an older load that is still awaiting.
        if (item is null || !_connection.IsReady)
        {
            IsLoadingDetails = false;
            return;
        }
        var connection = _connection;
        IsLoadingDetails = true;
        try
        {
            // Files and then comments are awaited in sequence, and only after both does the
            // generation check run.
            var files = await connection.Provider.ListFilesAsync(connection.Token, connection.Remote, item.Info.Number, CancellationToken.None);
            var comments = await connection.Provider.ListCommentsAsync(connection.Token, connection.Remote, item.Info.Number, CancellationToken.None);
            if (generation != _detailGeneration)
                return;
            // 手がかり行で括って返り、読める名前では返さない。差分と課題は独立に取れるので、
            // 差分まで隠さない。
            DetailProblem = files.Failure?.Message ?? comments.Failure?.Message;
            foreach (var file in files.Value ?? [])
                Files.Add(new PullRequestFileItem(file));
            var now = DateTimeOffset.Now;
            foreach (var comment in comments.Value ?? [])
            {
                Comments.Add(new PullRequestCommentItem(comment, now));
            }

            // Selecting the first file parses its patch and starts its asset read; with no files
            // the selection stays null.
            SelectedFile = Files.FirstOrDefault();
        }
        finally
        {
            // Only the latest detail load clears the busy flag.
            if (generation == _detailGeneration)
                IsLoadingDetails = false;
        }
    }

    /// <summary>
    /// Compares the author with the signed-in login, ignoring case; false when no account is signed
    /// in.
    /// </summary>
    private bool IsMine(PullRequestItem item)
        => _connection.Account is { } account
           && string.Equals(item.Info.Author, account.Login, System.StringComparison.OrdinalIgnoreCase);

    private void ApplyFilter()
    {
        // Rebuilt from _all on every call, so the selection can point to an item no longer in
        // Items.
        Items.Clear();
        foreach (var item in _all.Where(p => _filterIndex switch
        {
            1 => IsMine(p),
            2 => p.IsDraft,
            _ => true,
        }))
            Items.Add(item);
        OnPropertyChanged(nameof(IsEmpty));
    }

    /// <summary>
    /// Raises every property derived from _connection, plus the commands gated on IsReady.
    /// </summary>
    private void RaiseConnection()
    {
        OnPropertyChanged(nameof(RepositoryText));
        OnPropertyChanged(nameof(AccountLogin));
        OnPropertyChanged(nameof(AccountRepository));
        OnPropertyChanged(nameof(HasAccount));
        OnPropertyChanged(nameof(SignedInText));
        OnPropertyChanged(nameof(IsConnected));
        OnPropertyChanged(nameof(NeedsAccount));
        OpenComposerCommand.RaiseCanExecuteChanged();
        CreateCommand.RaiseCanExecuteChanged();
    }

    private void OpenComposer()
    {
        var bases = BaseBranches;
        // Picks "main" if present, else "master", else the first candidate, else "main". For
        // example, bases [develop, master] give master.
        NewBase = bases.FirstOrDefault(b => b == "main")
                  ?? bases.FirstOrDefault(b => b == "master")
                  ?? (bases.Count > 0 ? bases[0] : "main");
        NewTitle = string.Empty;
        NewBody = string.Empty;
        NewDraft = false;
        OnPropertyChanged(nameof(NewHead));
        OnPropertyChanged(nameof(BaseBranches));
        IsComposerOpen = true;
    }

    private async Task CreateAsync()
    {
        // The head is the current branch at the moment of creating. The title and base are
        // trimmed, and the body is sent unchanged.
        if (!_connection.IsReady || _branches.CurrentBranchName is not { } head)
            return;

        var request = new CreatePullRequestRequest(
            _newTitle.Trim(), _newBody, head, _newBase.Trim(), _newDraft);
        var result = await _connection.Provider.CreatePullRequestAsync(
            _connection.Token, _connection.Remote, request, CancellationToken.None);
        LogCreated(result.Failure is null);
        if (result.Failure is { } failure)
        {
            // 句の中の変数は署名付きキー渡し。受け取った本文を出さない。
            Notice = Localizer.Current.Format("PullRequests.CreateFailed", failure.Message);
            return;
        }

        // On success the composer closes and the notice carries the new number.
        IsComposerOpen = false;
        Notice = Localizer.Current.Format("PullRequests.Created", result.Value!.Number);
        // The refresh is awaited so that the new pull request is in Items before it is looked up.
        // If the filter hides it, the selection stays null.
        await RefreshAsync();
        SelectedPullRequest = Items.FirstOrDefault(p => p.Info.Number == result.Value!.Number);
    }

    /// <summary>
    /// Debug-level count of listed pull requests, with -1 when the list call returned no value.
    /// </summary>
    [LoggerMessage(EventId = 8660, EventName = "Gui.PullRequestsListed", Level = LogLevel.Debug,
        Message = "Pull requests read: {Count} (-1: failed)")]
    private partial void LogListed(int count);

    [LoggerMessage(EventId = 8661, EventName = "Gui.PullRequestCreated", Level = LogLevel.Information,
        Message = "Pull request create finished, success: {Succeeded}")]
    private partial void LogCreated(bool succeeded);
}
