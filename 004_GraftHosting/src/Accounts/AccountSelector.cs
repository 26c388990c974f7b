using Graft.Hosting.Remotes;

namespace Graft.Hosting.Accounts;

/// <summary>
/// Which account a repository uses: the bound one if it is still a candidate, else the only
/// candidate, else the user must choose (several) or add one (none).
/// </summary>
/// <param name="Account">The account to use, or null.</param>
/// <param name="NeedsChoice">True when several accounts fit and none is bound.</param>
/// <param name="Candidates">The accounts whose server host is the repository's host.</param>
/// <param name="BoundAccountId">The bound account's id; null when none is bound or the bound
/// account no longer exists.</param>
public sealed record AccountSelection(
    HostingAccount? Account,
    bool NeedsChoice,
    IReadOnlyList<HostingAccount> Candidates,
    string? BoundAccountId);

public static class AccountSelector
{
    public static AccountSelection Select(IReadOnlyList<HostingAccount> accounts, RemoteRepositoryRef remote, string? boundId)
    {
        ArgumentNullException.ThrowIfNull(accounts);
        ArgumentNullException.ThrowIfNull(remote);
        var candidates = accounts
            .Where(a => string.Equals(a.Host, remote.Host, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        var bound = boundId is null ? null : candidates.FirstOrDefault(a => a.Id == boundId);
        if (bound is not null)
        {
            return new AccountSelection(bound, false, candidates, bound.Id);
        }

        return candidates.Length == 1
            ? new AccountSelection(candidates[0], false, candidates, null)
            : new AccountSelection(null, candidates.Length > 1, candidates, null);
    }
}
