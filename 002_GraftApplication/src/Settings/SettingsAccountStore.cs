using Graft.Hosting.Accounts;

namespace Graft.Application.Settings;

// The hosting-account store backed by the user's settings file: a thin adapter that lets the hosting seam persist
// accounts and per-repository bindings without knowing the settings file exists. Every call goes through the
// UserSettingsStore.
public sealed class SettingsAccountStore : IAccountStore
{
    // The single settings-file reader/writer the adapter routes every account operation through.
    private readonly UserSettingsStore _store;

    public SettingsAccountStore(UserSettingsStore store)
    {
        // Rejecting null here makes a missing store fail at construction instead of at the first
        // account call.
        ArgumentNullException.ThrowIfNull(store);
        this._store = store;
    }

    // The saved accounts as currently persisted, read fresh so the seam always sees the on-disk state rather than
    // a cached copy the save side might since have overwritten.
    public IReadOnlyList<HostingAccount> LoadAccounts() => _store.Load().Accounts;

    // Writes a snapshot of the accounts into the settings file, changing only the accounts portion and preserving
    // every other setting the user already has saved.
    public void SaveAccounts(IReadOnlyList<HostingAccount> accounts)
    {
        // Load then save is a read-modify-write with no lock, so a save made by another caller
        // between these two lines is overwritten by this one.
        var settings = _store.Load();
        // The with-expression copies every other setting unchanged, so bindings and other
        // preferences survive an accounts save.
        _store.Save(settings with { Accounts = accounts });
    }

    // The per-repository default bindings as currently persisted, read fresh for the same reason as the accounts.
    public IReadOnlyDictionary<string, string> LoadBindings() => _store.Load().RepositoryAccounts;

    // Writes a snapshot of the bindings into the settings file, changing only the bindings portion and preserving
    // every other setting the user already has saved.
    public void SaveBindings(IReadOnlyDictionary<string, string> bindings)
    {
        // Reloading here rather than reusing an earlier read keeps an accounts save made since
        // then from being rolled back.
        var settings = _store.Load();
        _store.Save(settings with { RepositoryAccounts = bindings });
    }
}
