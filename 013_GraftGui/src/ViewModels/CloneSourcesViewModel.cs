/*
 * Drives picking a clone source and listing its repositories. Reload rebuilds Sources and resets
 * the index without starting a load, so it must run before a selection can map onto an account.
 * Setting SourceIndex starts LoadAsync without awaiting it. LoadAsync fetches a token and then the
 * repository list, fills _all, and ApplyFilter copies the matching entries into Repositories. A
 * generation counter lets only the most recent load publish its repositories and clear IsLoading.
 */
namespace Graft.Gui.ViewModels;

using System.Collections.ObjectModel;
using Graft.Gui.Localization;
using Graft.Gui.Mvvm;
using Graft.Hosting;
using Graft.Hosting.Accounts;
using Graft.Hosting.Providers;

/// <summary>
/// Backs the clone page's account picker: the plain URL source plus one entry
/// per connected account, and the repository list that account can reach.
/// Selecting a repository hands its clone url to <c>pick</c>, which fills the
/// URL box and moves on.
/// </summary>
public sealed class CloneSourcesViewModel : ViewModelBase
{
    private readonly AccountService _accounts;
    private readonly IHostingProviderFactory _providers;
    private readonly Action<string> _pick;
    private readonly List<HostedRepositoryItem> _all = [];
    private int _sourceIndex;
    private string _filter = string.Empty;
    private string? _problem;
    private bool _isLoading;
    private HostedRepositoryItem? _selected;
    private IReadOnlyList<HostingAccount> _accountList = [];
    /// <summary>
    /// Incremented by each LoadAsync; a load whose captured value no longer matches has been
    /// superseded.
    /// </summary>
    private int _generation;

    public CloneSourcesViewModel(AccountService accounts, IHostingProviderFactory providers, Action<string> pick)
    {
        _accounts = accounts;
        _providers = providers;
        _pick = pick;
    }

    /// <summary>Index 0 is the plain URL source; 1.. map onto the connected accounts.</summary>
    public ObservableCollection<string> Sources { get; } = [];
    public ObservableCollection<HostedRepositoryItem> Repositories { get; } = [];

    public bool HasAccounts => Sources.Count > 1;

    public int SourceIndex
    {
        get => _sourceIndex;
        set
        {
            // Negative indexes are ignored, and a load starts only when SetProperty reports a
            // change.
            if (value >= 0 && SetProperty(ref _sourceIndex, value))
            {
                OnPropertyChanged(nameof(IsAccount));
                _ = LoadAsync();
            }
        }
    }

    public bool IsAccount => _sourceIndex > 0;

    public string Filter
    {
        get => _filter;
        set
        {
            if (SetProperty(ref _filter, value))
            {
                ApplyFilter();
            }
        }
    }

    public HostedRepositoryItem? Selected
    {
        get => _selected;
        set
        {
            // Clearing the selection does not call _pick.
            if (SetProperty(ref _selected, value) && value is not null)
            {
                _pick(value.Repository.CloneUrl);
            }
        }
    }

    public bool IsLoading
    {
        get => _isLoading;
        private set => SetProperty(ref _isLoading, value);
    }

    public string? Problem
    {
        get => _problem;
        private set
        {
            if (SetProperty(ref _problem, value))
            {
                OnPropertyChanged(nameof(HasProblem));
            }
        }
    }

    public bool HasProblem => _problem is not null;

    /// <summary>Rebuilds the source list from the keyring. Called each time the clone page opens.</summary>
    public void Reload()
    {
        _accountList = _accounts.List();
        Sources.Clear();
        Sources.Add(Localizer.Current["Welcome.SourceUrl"]);
        foreach (var account in _accountList)
        {
            Sources.Add(account.Login + " · " + account.Host);
        }

        OnPropertyChanged(nameof(HasAccounts));
        // Writing the field directly bypasses the setter, so no load starts; the notifications are
        // raised by hand instead.
        _sourceIndex = 0;
        OnPropertyChanged(nameof(SourceIndex));
        OnPropertyChanged(nameof(IsAccount));
    }

    private async Task LoadAsync()
    {
        var generation = ++_generation;
        _all.Clear();
        Repositories.Clear();
        Problem = null;
        // Index 0, the URL source, or an index beyond the current account list leaves both lists
        // empty and never shows the loading state.
        if (_sourceIndex <= 0 || _sourceIndex > _accountList.Count)
        {
            return;
        }

        // Sources has the URL entry in front, so SourceIndex 2 maps to _accountList[1].
        var account = _accountList[_sourceIndex - 1];
        IsLoading = true;
        try
        {
            var token = await _accounts.GetTokenAsync(account.Id, CancellationToken.None);
            if (token.Failure is { } tokenFailure)
            {
                Problem = tokenFailure.Message;
                return;
            }

            var provider = _providers.Create(account.Provider, account.ServerUrl);
            HostingResult<IReadOnlyList<HostedRepository>> result =
                await provider.ListRepositoriesAsync(token.Value!, CancellationToken.None);
            // If the source changed while the list was loading, this result belongs to an older
            // generation and is dropped.
            if (generation != _generation)
            {
                return;
            }

            if (result.Failure is { } failure)
            {
                Problem = failure.Message;
                return;
            }

            // Value is treated as present whenever Failure is null.
            _all.AddRange(result.Value!.Select(r => new HostedRepositoryItem(r)));
            ApplyFilter();
            // Reports an account with no repositories; a filter that hides every entry sets no
            // problem.
            if (_all.Count == 0)
            {
                Problem = Localizer.Current["Welcome.NoRepositories"];
            }
        }
        finally
        {
            // A superseded load leaves IsLoading to the newer load that is still running.
            if (generation == _generation)
            {
                IsLoading = false;
            }
        }
    }

    /// <summary>
    /// Rebuilds from the full _all list each time. An empty filter shows every repository;
    /// otherwise it matches a case-insensitive substring of FullName.
    /// </summary>
    private void ApplyFilter()
    {
        Repositories.Clear();
        foreach (var repository in _all.Where(r =>
            _filter.Length == 0 || r.Repository.FullName.Contains(_filter, StringComparison.OrdinalIgnoreCase)))
        {
            Repositories.Add(repository);
        }
    }
}
