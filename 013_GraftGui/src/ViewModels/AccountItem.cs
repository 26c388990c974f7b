/*
 * Wraps a hosting account for the accounts list, showing its login, an avatar initial, its host
 * and a localized approval label, with a sign-out command that hands the item back to its owner's
 * delegate.
 */
using Graft.Gui.Localization;
using Graft.Gui.Mvvm;
using Graft.Hosting.Accounts;

namespace Graft.Gui.ViewModels;

public sealed class AccountItem
{
    public AccountItem(HostingAccount account, Func<AccountItem, Task> signOut)
    {
        Account = account;
        // Passing this item lets the owner know which account to remove.
        SignOutCommand = new AsyncRelayCommand(() => signOut(this));
    }

    public HostingAccount Account { get; }

    public string Login => Account.Login;

    // The login's initial for the avatar tile.
    public string Initial => Account.Login.Length > 0
        ? Account.Login[..1].ToUpperInvariant()
        : "?";

    public string Host => Account.Host;

    // Browser approvals are labelled as browser approvals; they are not a lesser sign-in.
    public string Details
    {
        get
        {
            var kind = Account.Auth == AccountAuthKind.OAuth
                ? Localizer.Current["Accounts.ViaBrowser"]
                : Localizer.Current["Accounts.ViaToken"];
            var host = Account.Host;
            // Any other host, such as a self-hosted server, gets the self-hosted suffix after " ·
            // ".
            var isWellKnown = host is "github.com" or "gitlab.com" or "bitbucket.org";
            return isWellKnown ? kind : kind + " · " + Localizer.Current["Accounts.SelfHosted"];
        }
    }

    public AsyncRelayCommand SignOutCommand { get; }
}
