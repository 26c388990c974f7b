using System.CodeDom.Compiler;
using System.Collections.ObjectModel;
using System.Net.Http;
using Graft.Gui.Localization;
using Graft.Gui.Mvvm;
using Graft.Gui.Services;
using Graft.Hosting;
using Graft.Hosting.Accounts;
using Graft.Hosting.OAuth;
using Graft.Hosting.Providers;
using Microsoft.Extensions.Logging;

namespace Graft.Gui.ViewModels;

// Accounts: who can talk to which host. A token stays inside the AddAccountRequest; what
// is shown here is only the login, the host, and how the account was approved.
public sealed partial class AccountsViewModel : ViewModelBase
{
    // The providers the form offers, in box order.
    private static readonly HostingProviderKind[] _providers =
        [HostingProviderKind.GitHub, HostingProviderKind.GitLab, HostingProviderKind.Bitbucket];
    private readonly AccountService _accounts;
    private readonly ILogger<AccountsViewModel> _logger;
    private bool _isAdding;
    private int _providerIndex;
    private string _serverUrl = string.Empty;
    private string _token = string.Empty;
    private string? _message;
    private bool _isMessageError;
    private bool _isBusy;
    private string? _deviceCode;
    private CancellationTokenSource? _deviceFlow;

    public ObservableCollection<AccountItem> Items { get; } = [];

    public IReadOnlyList<string> Providers { get; } = ["GitHub", "GitLab", "Bitbucket"];

    public event EventHandler? Changed;

    public AccountsViewModel(AccountService accounts, ILogger<AccountsViewModel> logger)
    {
        _accounts = accounts;
        _logger = logger;
        // Disabled while an add or a browser approval is running, so two flows cannot overlap.
        BrowserSignInCommand = new AsyncRelayCommand(SignInWithBrowserAsync, () => !_isBusy);
        // Cancelling only signals the token. The running approval then catches the cancellation
        // and does its own cleanup.
        CancelBrowserSignInCommand = new RelayCommand(() => _deviceFlow?.Cancel());
        OpenAddCommand = new RelayCommand(() => IsAdding = true);
        CancelAddCommand = new RelayCommand(CloseForm);
        // Empty or whitespace tokens cannot be submitted, and neither can a second submit while
        // one is running.
        AddCommand = new AsyncRelayCommand(AddAsync, () => !_isBusy && !string.IsNullOrWhiteSpace(_token));
        OpenTokenPageCommand = new RelayCommand(() => ShellOpener.Open(TokenPage()));
        Reload();
    }

    public bool IsEmpty => Items.Count == 0;

    public RelayCommand OpenAddCommand { get; }

    public RelayCommand CancelAddCommand { get; }

    public AsyncRelayCommand AddCommand { get; }

    // Browser approvals need the host's registered OAuth application; without one a
    // message says so and the form is the way in.
    public AsyncRelayCommand BrowserSignInCommand { get; }

    public RelayCommand CancelBrowserSignInCommand { get; }

    public DeviceFlowClient? DeviceFlow { get; init; }

    public Func<IReadOnlyDictionary<string, string>>? ClientIds { get; init; }

    // The code the user confirms on the browser page; non-null while an approval is in flight.
    public string? DeviceCode
    {
        get => _deviceCode;
        private set
        {
            if (SetProperty(ref _deviceCode, value))
            {
                OnPropertyChanged(nameof(IsWaitingForBrowser));
            }
        }
    }

    public bool IsWaitingForBrowser => _deviceCode is not null;

    // Opens the page where the selected host issues a token.
    public RelayCommand OpenTokenPageCommand { get; }

    public bool IsAdding
    {
        get => _isAdding;
        private set => SetProperty(ref _isAdding, value);
    }

    public int ProviderIndex
    {
        get => _providerIndex;
        set
        {
            // Negative indexes are ignored; a choice box reports -1 when nothing is selected.
            // TokenHint and the provider arrays index by this value, so it must stay in range.
            if (value >= 0 && SetProperty(ref _providerIndex, value))
            {
                OnPropertyChanged(nameof(TokenHint));
            }
        }
    }

    // Empty for the host's public server; a URL only a self-hosted instance needs.
    public string ServerUrl
    {
        get => _serverUrl;
        set => SetProperty(ref _serverUrl, value ?? string.Empty);
    }

    // Never reflected into a message or a log line.
    public string Token
    {
        get => _token;
        set
        {
            if (SetProperty(ref _token, value ?? string.Empty))
            {
                AddCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// The key is built from the display name, for example "Accounts.TokenHint.GitLab", so
    /// Providers must keep matching the localisation keys and the order of _providers.
    /// </summary>
    public string TokenHint => Localizer.Current["Accounts.TokenHint." + Providers[_providerIndex]];

    // The outcome of the last add or sign-out, shown above the list.
    public string? Message
    {
        get => _message;
        private set
        {
            if (SetProperty(ref _message, value))
            {
                OnPropertyChanged(nameof(HasMessage));
            }
        }
    }

    public bool HasMessage => _message is not null;

    public bool IsMessageError
    {
        get => _isMessageError;
        private set => SetProperty(ref _isMessageError, value);
    }

    /// <summary>
    /// Rebuilds the whole list from the service rather than patching it, so the list always mirrors
    /// the store after an add or a sign-out.
    /// </summary>
    private void Reload()
    {
        Items.Clear();
        foreach (var account in _accounts.List())
        {
            Items.Add(new AccountItem(account, SignOutAsync));
        }

        OnPropertyChanged(nameof(IsEmpty));
    }

    private async Task AddAsync()
    {
        // Set before the first await, so a second click between here and the service call is
        // already refused by CanExecute.
        _isBusy = true;
        AddCommand.RaiseCanExecuteChanged();
        try
        {
            var server = string.IsNullOrWhiteSpace(_serverUrl) ? null : _serverUrl.Trim();
            var result = await _accounts.AddAsync(new AddAccountRequest(_providers[_providerIndex], server!, _token, AccountAuthKind.Pat), CancellationToken.None);
            // Only the provider and the failure kind are logged, never the token or the server.
            LogAdded(_providers[_providerIndex], result.Failure?.Kind);

            if (result.Failure is { } failure)
            {
                Show(failure.Message, isError: true);
                return;
            }

            // The form is closed first, which clears the token and URL. The list is reloaded next,
            // and the success message comes last so it is what stays shown.
            CloseForm();
            Reload();
            Show(Localizer.Current.Format("Accounts.Added", result.Value!.Login, result.Value.Host), isError: false);
            Changed?.Invoke(this, EventArgs.Empty);
        }
        finally
        {
            _isBusy = false;
            AddCommand.RaiseCanExecuteChanged();
        }
    }

    // The in-app route: approve in the browser, store the token. What reaches the account
    // store, the messages and the log is the login and the host — the token exists only in
    // this frame between the poll and AccountService.AddAsync.
    private async Task SignInWithBrowserAsync()
    {
        var provider = _providers[_providerIndex];
        // The URL shape is checked before any network call, so a malformed instance URL fails with
        // its own message.
        var normalized = HostingServer.Normalize(provider, string.IsNullOrWhiteSpace(_serverUrl) ? null : _serverUrl.Trim());
        if (normalized.Failure is { } shapeFailure)
        {
            Show(shapeFailure.Message, isError: true);
            return;
        }

        var endpoints = DeviceFlowEndpoints.For(provider, normalized.Value!);
        var clientId = ClientIds is null
            ? null
            : OAuthClientIds.Resolve(ClientIds(), provider, normalized.Value!);
        // Missing endpoints or a missing client are reported before the client id is, since
        // without either the id could not be used anyway.
        if (DeviceFlow is null || endpoints is null)
        {
            Show(Localizer.Current["Accounts.NoBrowserFlow"], isError: true);
            return;
        }

        if (clientId is null)
        {
            Show(Localizer.Current.Format("Accounts.NoClientId", normalized.Value), isError: true);
            return;
        }

        _isBusy = true;
        BrowserSignInCommand.RaiseCanExecuteChanged();
        AddCommand.RaiseCanExecuteChanged();
        // The flow's lifetime is bounded by this method. _deviceFlow is cleared in finally, before
        // the source is disposed, so the cancel command never reaches a disposed source.
        using var flow = new CancellationTokenSource();
        _deviceFlow = flow;
        try
        {
            var started = await DeviceFlow.StartAsync(endpoints, clientId, flow.Token);
            if (started.Failure is { } startFailure)
            {
                Show(startFailure.Message, isError: true);
                return;
            }

            var code = started.Value!;
            DeviceCode = code.UserCode;
            // The verification page, with the code filled in where the host offers that.
            ShellOpener.Open(code.VerificationUriComplete?.ToString() ?? code.VerificationUri.ToString());

            var result = await DeviceFlow.PollAsync(endpoints, clientId, code, flow.Token);
            // Cleared as soon as polling ends, so the code disappears even while the account is
            // still being stored.
            DeviceCode = null;
            if (result.Status != DeviceFlowStatus.Authorized)
            {
                Show(result.Message ?? Localizer.Current["Accounts.BrowserFailed"], isError: true);
                return;
            }

            var added = await _accounts.AddAsync(new AddAccountRequest(
                provider, normalized.Value!, result.Token!, AccountAuthKind.OAuth), CancellationToken.None);
            LogAdded(provider, added.Failure?.Kind);

            if (added.Failure is { } failure)
            {
                Show(failure.Message, isError: true);
                return;
            }

            CloseForm();
            Reload();
            Show(Localizer.Current.Format("Accounts.Added", added.Value!.Login, added.Value.Host), isError: false);
            Changed?.Invoke(this, EventArgs.Empty);
        }
        catch (OperationCanceledException)
        {
            Show(Localizer.Current["Accounts.BrowserCancelled"], isError: false);
        }
        finally
        {
            DeviceCode = null;
            _deviceFlow = null;
            _isBusy = false;
            BrowserSignInCommand.RaiseCanExecuteChanged();
            AddCommand.RaiseCanExecuteChanged();
        }
    }

    private async Task SignOutAsync(AccountItem item)
    {
        // This makes no busy check, so a sign-out can run alongside an add.
        var result = await _accounts.RemoveAsync(item.Account.Id, CancellationToken.None);
        LogRemoved(item.Account.Provider, result.Failure?.Kind);

        if (result.Failure is { } failure)
        {
            Show(failure.Message, isError: true);
            return;
        }

        Reload();
        Show(Localizer.Current.Format("Accounts.SignedOut", item.Login, item.Host), isError: false);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void CloseForm()
    {
        IsAdding = false;
        Token = string.Empty;
        ServerUrl = string.Empty;
    }

    private void Show(string text, bool isError)
    {
        Message = text;
        IsMessageError = isError;
    }

    // The page for the selected provider and instance: the creation link that fills in the
    // form's settings, or — for Bitbucket, where there is no fillable link — its
    // app-password list. An instance URL points at that instance.
    private string TokenPage()
    {
        var server = string.IsNullOrWhiteSpace(_serverUrl) ? null : _serverUrl.Trim().TrimEnd('/');
        return _providers[_providerIndex] switch
        {
            HostingProviderKind.GitHub => (server ?? "https://github.com")
                + "/settings/tokens/new?scopes=repo,workflow&description=Graft",
            HostingProviderKind.GitLab => (server ?? "https://gitlab.com")
                + "/-/user_settings/personal_access_tokens?name=Graft&scopes=api",
            _ => "https://bitbucket.org/account/settings/app-passwords/",
        };
    }

    [LoggerMessage(EventId = 8650, EventName = "Gui.AccountAdded", Level = LogLevel.Information, Message = "Account add for {Provider}; failure: {Failure}")]
    private partial void LogAdded(HostingProviderKind provider, HostingFailureKind? failure);

    [LoggerMessage(EventId = 8651, EventName = "Gui.AccountRemoved", Level = LogLevel.Information, Message = "Account sign-out for {Provider}; failure: {Failure}")]
    private partial void LogRemoved(HostingProviderKind provider, HostingFailureKind? failure);
}
