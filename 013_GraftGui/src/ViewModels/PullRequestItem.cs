/*
 * Wraps one pull request of the list. The text fields come from the query result, at construction
 * or on each read; checks and reviews start unknown, showing "…", until SetChecks and SetReviews
 * deliver them, each raising change notifications for every property derived from it.
 */
using System.Globalization;
using Graft.Gui.Localization;
using Graft.Gui.Mvvm;
using Graft.Gui.Services;
using Graft.Hosting.Providers;

namespace Graft.Gui.ViewModels;

/// <summary>
/// One pull request in the list: the query result as it is, and the checks and reviews read afterwards.
/// </summary>
public sealed class PullRequestItem : ViewModelBase
{
    private ChecksSummary? _checks;
    private PullRequestReviews? _reviews;

    public PullRequestItem(PullRequestInfo info, DateTimeOffset now)
    {
        Info = info;

        // The relative date is fixed at construction against the given now, so it does not age
        // while the row is shown.
        UpdatedText = info.UpdatedAt is { } updated ? RelativeDate.ForList(updated, now) : string.Empty;

        // The command is disabled when the pull request has no URL, so the null-forgiving Url is
        // only opened when present.
        OpenInBrowserCommand = new RelayCommand(() => ShellOpener.Open(info.Url!), () => info.Url is not null);
    }

    public PullRequestInfo Info { get; }

    public string Title => Info.Title;

    /// <summary>The number and the author.</summary>
    public string Subtitle => Info.Author is null ? $"#{Info.Number}" : $"#{Info.Number} · {Info.Author}";

    public string Source => Info.SourceBranch;

    public string Target => Info.TargetBranch;

    public bool IsDraft => Info.IsDraft;

    public string UpdatedText { get; }

    public string CommentText => Info.CommentCount is { } count ? count.ToString(CultureInfo.InvariantCulture) : string.Empty;

    public bool HasComments => Info.CommentCount is > 0;

    /// <summary>
    /// The order of the cases matters: any failure outranks running checks, so 1 failed and 2
    /// running shows the failed text; zero checks shows a dash, not a pass.
    /// </summary>
    public string ChecksText => _checks switch
    {
        null => "…",
        { Total: 0 } => "—",
        { Failed: > 0 } failed => Localizer.Current.Format("PullRequests.ChecksFailed", failed.Failed),
        { Running: > 0 } => Localizer.Current["PullRequests.ChecksRunning"],
        var all => Localizer.Current.Format("PullRequests.ChecksPassed", all.Passed, all.Total)
    };

    public bool ChecksPassed => _checks is { Total: > 0, Failed: 0, Running: 0 };

    public bool ChecksFailed => _checks is { Failed: > 0 };

    /// <summary>
    /// Running only counts when nothing failed, matching ChecksText, so at most one of the three
    /// flags holds.
    /// </summary>
    public bool ChecksRunning => _checks is { Failed: 0, Running: > 0 };

    /// <summary>
    /// A request for changes wins over any number of approvals.
    /// </summary>
    public string ReviewText => _reviews switch
    {
        null => "…",
        { ChangesRequested: true } => Localizer.Current["PullRequests.ChangesRequested"],
        { Approvals: > 0 } review => Localizer.Current.Plural("Count.Approvals", review.Approvals),
        _ => Localizer.Current["PullRequests.ReviewRequired"]
    };

    public bool IsApproved => _reviews is { ChangesRequested: false, Approvals: > 0 };

    public bool IsChangesRequested => _reviews is { ChangesRequested: true };

    public RelayCommand OpenInBrowserCommand { get; }

    internal void SetChecks(ChecksSummary checks)
    {
        _checks = checks;
        OnPropertyChanged(nameof(ChecksText));
        OnPropertyChanged(nameof(ChecksPassed));
        OnPropertyChanged(nameof(ChecksFailed));
        OnPropertyChanged(nameof(ChecksRunning));
    }

    internal void SetReviews(PullRequestReviews reviews)
    {
        _reviews = reviews;
        OnPropertyChanged(nameof(ReviewText));
        OnPropertyChanged(nameof(IsApproved));
        OnPropertyChanged(nameof(IsChangesRequested));
    }
}
