/*
 * Loads and edits the open repository's author identity and its hosting-account binding. Attach
 * stores the session. LoadAsync reads the identity and the remote, then fills Name, Email, the
 * global reference text and the account choices. SaveAsync writes the account binding first, then
 * the identity, shows the outcome in Notice and raises Saved. Until Attach has supplied a session,
 * LoadAsync and SaveAsync return at once and SaveCommand stays disabled. FillFromAccount copies
 * the selected account's display name into Name and turns UseOwnIdentity on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Graft.Application.Hosting;
using Graft.Application.Repositories;
using Graft.Core.Git;
using Graft.Gui.Localization;
using Graft.Gui.Mvvm;
using Graft.Hosting;
using Graft.Hosting.Accounts;
using Graft.Hosting.Remotes;

namespace Graft.Gui.ViewModels;

/// <summary>The repository's own author and account: for the open repository,
/// never the global setting. Writes only this repository's <c>user.name</c>,
/// <c>user.email</c> and account binding — global and
/// system Git configuration are never written.</summary>
public sealed class RepositoryIdentityViewModel : ViewModelBase
{
    /// <summary>
    /// Shared hosting service that lists candidate accounts for a remote and stores per-repository
    /// account bindings.
    /// </summary>
    private readonly RepositoryHosting _hosting;
    /// <summary>
    /// Set only by Attach; LoadAsync and SaveAsync copy it into a local first, so a later Attach
    /// cannot change the session mid-call.
    /// </summary>
    private RepositorySession? _session;
    /// <summary>
    /// Remote found by the last LoadAsync; while null, only the automatic choice is offered and
    /// SaveAsync changes no binding.
    /// </summary>
    private RemoteRepositoryRef? _remote;
    private IReadOnlyList<AccountChoiceItem> _accounts = Array.Empty<AccountChoiceItem>();

    public RepositoryIdentityViewModel(RepositoryHosting hosting)
    {
        _hosting = hosting;
        // Save is enabled only after a session is attached; Attach raises CanExecuteChanged so the
        // button re-evaluates.
        SaveCommand = new AsyncRelayCommand(SaveAsync, () => _session is not null);
        FillFromAccountCommand = new RelayCommand(FillFromAccount);
    }

    public event EventHandler? Saved;

    public AsyncRelayCommand SaveCommand { get; }

    public RelayCommand FillFromAccountCommand { get; }

    public IReadOnlyList<AccountChoiceItem> Accounts
    {
        get => _accounts;
        private set => SetProperty(ref _accounts, value);
    }

    public AccountChoiceItem? Account
    {
        get => _account;
        set => SetProperty(ref _account, value);
    }

    private AccountChoiceItem? _account;

    public bool HasRemote => _remote is not null;

    public string RemoteText => _remote is { } remote ? remote.Host + "/" + remote.Path : Localizer.Current["Identity.NoRemote"];

    public bool UseOwnIdentity
    {
        get => _useOwnIdentity;
        set => SetProperty(ref _useOwnIdentity, value);
    }

    private bool _useOwnIdentity;

    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value ?? string.Empty);
    }

    private string _name = string.Empty;

    public string Email
    {
        get => _email;
        set => SetProperty(ref _email, value ?? string.Empty);
    }

    private string _email = string.Empty;

    /// <summary>The global identity shown for reference: Graft never falls back to it
    /// silently, so the effective value must always be visible and overridable.</summary>
    public string GlobalText
    {
        get => _globalText;
        private set => SetProperty(ref _globalText, value);
    }

    private string _globalText = string.Empty;

    public string? Notice
    {
        get => _notice;
        private set
        {
            // HasNotice is derived from _notice, so it is raised only when Notice actually
            // changes.
            if (SetProperty(ref _notice, value))
            {
                OnPropertyChanged(nameof(HasNotice));
            }
        }
    }

    private string? _notice;

    public bool HasNotice => _notice is not null;

    public void Attach(RepositorySession session)
    {
        _session = session;
        SaveCommand.RaiseCanExecuteChanged();
    }

    public async Task LoadAsync()
    {
        RepositorySession? session = _session;
        // Cleared before the null check, so an earlier save message never survives a reload.
        Notice = null;
        if (session is null)
        {
            return;
        }

        GitIdentity identity = await session.ReadIdentityAsync(CancellationToken.None).ConfigureAwait(true);
        RemoteRepositoryRef? readRemote = await RepositoryHosting.ReadRemoteAsync(session, CancellationToken.None).ConfigureAwait(true);
        // Attach may swap the session during the awaits above; the stale results are then dropped
        // so another repository's identity is never shown.
        if (!ReferenceEquals(session, _session))
        {
            return;
        }

        _remote = readRemote;
        // The checkbox follows whether a local identity exists, while Name and Email show the
        // effective values, which can come from the global setting.
        UseOwnIdentity = identity.HasLocal;
        Name = identity.EffectiveName ?? string.Empty;
        Email = identity.EffectiveEmail ?? string.Empty;
        GlobalText = Localizer.Current.Format("Identity.Global", identity.GlobalName ?? "—", identity.GlobalEmail ?? "—");

        // A choice with a null account means "no binding"; it is always first in the list.
        AccountChoiceItem automatic = new(null, Localizer.Current["Identity.Automatic"]);
        List<AccountChoiceItem> choices = [automatic];
        string? bound = null;
        if (_remote is { } remote)
        {
            choices.AddRange(
                _hosting.Accounts.SelectFor(remote).Candidates
                    .Select(account => new AccountChoiceItem(account, account.DisplayName + " · " + account.Login)));
            bound = _hosting.Accounts.BoundAccountId(remote);
        }

        Accounts = choices;
        // The automatic item has a null Id, so it also matches when bound is null; a bound id that
        // is not among the candidates falls back to automatic.
        Account = choices.FirstOrDefault(choice => choice.Account?.Id == bound) ?? automatic;
        // _remote is assigned directly rather than through a setter, so its dependent properties
        // are announced here.
        OnPropertyChanged(nameof(HasRemote));
        OnPropertyChanged(nameof(RemoteText));
    }

    private async Task SaveAsync()
    {
        RepositorySession? session = _session;
        if (session is null)
        {
            return;
        }

        if (_remote is { } remote)
        {
            // Bind or clear the override explicitly: clearing must bind to "automatic",
            // never silently leave the previously selected account in place.
            if (_account?.Account is { } account)
            {
                _hosting.Accounts.BindRepository(remote, account.Id);
            }
            else
            {
                _hosting.Accounts.UnbindRepository(remote);
            }
        }

        // With UseOwnIdentity off, null name and email are passed instead of the typed fields.
        GitOperationResult result = _useOwnIdentity
            ? await session.WriteIdentityAsync(_name, _email, CancellationToken.None).ConfigureAwait(true)
            : await session.WriteIdentityAsync(null, null, CancellationToken.None).ConfigureAwait(true);
        // Saved is raised whether or not the write succeeded; only Notice tells the two apart.
        Notice = Localizer.Current[result.Succeeded ? "Identity.Saved" : "Identity.SaveFailed"];
        Saved?.Invoke(this, EventArgs.Empty);
    }

    private void FillFromAccount()
    {
        // Does nothing for the automatic choice; only the name is copied, so Email keeps what was
        // typed.
        if (_account?.Account is { } account)
        {
            UseOwnIdentity = true;
            Name = account.DisplayName;
        }
    }
}
