using System.ComponentModel;
using Graft.Application.Repositories;
using Graft.Core.Git;
using Graft.Gui.Localization;
using Graft.Gui.Mvvm;
using Microsoft.Extensions.Logging;

namespace Graft.Gui.ViewModels;

/// <summary>
/// The commit form under the changes list: summary, description, amend, and Commit / Commit and
/// Push. It commits what <see cref="ChangesViewModel"/> shows as staged.
/// </summary>
public sealed partial class CommitPanelViewModel : ViewModelBase
{
    /// <summary>The summary length git tooling wraps at; longer summaries are flagged.</summary>
    public const int SummaryLimit = 72;

    private readonly ChangesViewModel _changes;
    private readonly ILogger<CommitPanelViewModel> _logger;
    private RepositorySession? _session;
    private string _summary = string.Empty;
    private string _description = string.Empty;
    private bool _amendChecked;
    private string? _failure;

    public CommitPanelViewModel(ChangesViewModel changes, ILogger<CommitPanelViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(changes);
        ArgumentNullException.ThrowIfNull(logger);
        _changes = changes;
        _logger = logger;
        CommitCommand = new AsyncRelayCommand(() => CommitAsync(push: false), CanCommit);
        CommitAndPushCommand = new AsyncRelayCommand(() => CommitAsync(push: true), () => CanCommit() && PushAfterCommit is not null);
        // What can be committed follows the staged list.
        _changes.PropertyChanged += OnChangesChanged;
    }

    /// <summary>Pushes the branch; run by <see cref="CommitAndPushCommand"/> after a commit succeeds.</summary>
    public Func<Task>? PushAfterCommit { get; init; }

    /// <summary>Raised after a commit is made.</summary>
    public event EventHandler? Committed;

    public AsyncRelayCommand CommitCommand { get; }

    public AsyncRelayCommand CommitAndPushCommand { get; }

    /// <summary>The first line of the message.</summary>
    public string Summary
    {
        get => _summary;
        set
        {
            if (!SetProperty(ref _summary, value ?? string.Empty))
                return;
            OnPropertyChanged(nameof(SummaryCounterText));
            OnPropertyChanged(nameof(IsCounterOver));
            RaiseCanExecute();
        }
    }

    /// <summary>The body of the message, below a blank line.</summary>
    public string Description
    {
        get => _description;
        set => SetProperty(ref _description, value ?? string.Empty);
    }

    /// <summary>Replace the last commit instead of adding one.</summary>
    public bool AmendChecked
    {
        get => _amendChecked;
        set
        {
            if (!SetProperty(ref _amendChecked, value))
                return;
            OnPropertyChanged(nameof(CommitButtonText));
            RaiseBanner();
            RaiseCanExecute();
        }
    }

    public string CommitButtonText => Localizer.Current[_amendChecked ? "Commit.Amend" : "Commit.Commit"];

    /// <summary>The last commit's failure, else the amend notice, else null.</summary>
    public string? ModeBannerText => _failure ?? (_amendChecked ? Localizer.Current["Commit.AmendBanner"] : null);

    public bool HasModeBanner => ModeBannerText is not null;

    /// <summary>Characters left before the summary passes <see cref="SummaryLimit"/> (negative past it).</summary>
    public string SummaryCounterText => (SummaryLimit - _summary.Length).ToString(System.Globalization.CultureInfo.CurrentCulture);

    public bool IsCounterOver => _summary.Length > SummaryLimit;

    /// <summary>Points the form at a repository (null: none); the draft message stays.</summary>
    public void Attach(RepositorySession? session)
    {
        _session = session;
        _failure = null;
        AmendChecked = false;
        RaiseBanner();
        RaiseCanExecute();
    }

    private bool CanCommit() =>
        _session is not null
        && _summary.Trim().Length > 0
        && (_changes.HasStaged || _amendChecked);

    private async Task CommitAsync(bool push)
    {
        if (_session is not { } session || !CanCommit())
            return;
        var message = _description.Trim().Length == 0
            ? _summary.Trim()
            : _summary.Trim() + "\n\n" + _description.TrimEnd();
        GitCommitResult result;
        try
        {
            result = await session.CommitAsync(message, CancellationToken.None, _amendChecked);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException)
        {
            LogCommitFailed(ex.Message);
            SetFailure(ex.Message);
            return;
        }
        if (!ReferenceEquals(session, _session))
            return; // the repository changed while git ran
        if (result.Status != GitCommitStatus.Committed)
        {
            LogCommitFailed(result.StandardError);
            SetFailure(result.Status switch
            {
                GitCommitStatus.NothingToCommit => Localizer.Current["Commit.NothingToCommit"],
                GitCommitStatus.EmptyMessage => Localizer.Current["Commit.EmptyMessage"],
                _ => string.IsNullOrWhiteSpace(result.StandardError)
                    ? Localizer.Current["Commit.Failed"]
                    : result.StandardError.Trim(),
            });
            return;
        }
        LogCommitted(result.Oid);
        _failure = null;
        Summary = string.Empty;
        Description = string.Empty;
        AmendChecked = false;
        RaiseBanner();
        Committed?.Invoke(this, EventArgs.Empty);
        await _changes.RefreshAsync();
        if (push && PushAfterCommit is { } pushing)
            await pushing();
    }

    private void SetFailure(string message)
    {
        _failure = message;
        RaiseBanner();
    }

    private void RaiseBanner()
    {
        OnPropertyChanged(nameof(ModeBannerText));
        OnPropertyChanged(nameof(HasModeBanner));
    }

    private void RaiseCanExecute()
    {
        CommitCommand.RaiseCanExecuteChanged();
        CommitAndPushCommand.RaiseCanExecuteChanged();
    }

    private void OnChangesChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(ChangesViewModel.HasStaged) or nameof(ChangesViewModel.StagedCount))
            RaiseCanExecute();
    }

    [LoggerMessage(EventId = 8810, EventName = "Gui.Committed", Level = LogLevel.Information, Message = "Committed {Oid}")]
    private partial void LogCommitted(string? oid);

    [LoggerMessage(EventId = 8811, EventName = "Gui.CommitFailed", Level = LogLevel.Warning, Message = "Commit failed: {Reason}")]
    private partial void LogCommitFailed(string reason);
}
