/*
 * Declares hosting provider and authentication kinds, and a store that loads and saves accounts
 * and bindings as whole collections.
 */
namespace Graft.Hosting.Accounts;

public enum HostingProviderKind
{
    GitHub,
    GitLab,
    Bitbucket,
}

public enum AccountAuthKind
{
    OAuth,
    Pat,
}

public interface IAccountStore
{
    IReadOnlyList<HostingAccount> LoadAccounts();

    void SaveAccounts(IReadOnlyList<HostingAccount> accounts);

    IReadOnlyDictionary<string, string> LoadBindings();

    void SaveBindings(IReadOnlyDictionary<string, string> bindings);
}
