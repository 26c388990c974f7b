/*
 * Manages hosting accounts by keeping account rows and repository bindings in one store, and
 * tokens in a separate secret store keyed by account id. Adding first checks the token with the
 * provider, outside the lock. It then writes the secret before the list, and deletes a fresh
 * secret again if saving the list throws. Removing deletes the secret, then the row, then any
 * bindings that point at that id. Only add and remove take the semaphore; list reads, binding
 * changes and token lookups reload from the stores on every call.
 */
using Graft.Core.Text;
using Graft.Hosting.Providers;
using Graft.Hosting.Remotes;
using Graft.Hosting.Secrets;
using Microsoft.Extensions.Logging;

namespace Graft.Hosting.Accounts;

/// <summary>
/// Доменный сервис учётных записей: хранилище + секрет-хранилище + проверка через
/// <see cref="IHostingProviderFactory"/>. UI ходит только сюда: токен рождается на входе
/// (<see cref="AddAsync"/>) и после него не возвращается наружу — в списках
/// <see cref="HostingAccount"/> токена нет принципиально.
/// Добавление и удаление сериализуются семафором, чтения — без блокировок.
/// Состояние намеренно не запоминаем: сервис stateless поверх двух хранилищ.
/// Методы возвращают <see cref="HostingResult{T}"/>: ошибка — ожидаемая часть работы,
/// не исключение. Логи — через <c>[LoggerMessage]</c>: токенов не содержат.
/// </summary>
public sealed partial class AccountService : System.IDisposable
{
    /// <summary>
    /// Holds both the account list and the repository-key-to-account-id bindings map; every method
    /// reloads from it instead of caching.
    /// </summary>
    private readonly IAccountStore _accounts;
    private readonly ISecretStore _secrets;
    private readonly IHostingProviderFactory _providers;
    private readonly TimeProvider _time;
    private readonly ILogger<AccountService> _logger;
    /// <summary>
    /// Single-slot gate that makes the load–modify–save sequences in AddAsync and RemoveAsync
    /// mutually exclusive; the binding methods do not take it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public AccountService(
        IAccountStore accounts, ISecretStore secrets, IHostingProviderFactory providers, ILogger<AccountService> logger, TimeProvider? time = null
    )
    {
        ArgumentNullException.ThrowIfNull(accounts);
        ArgumentNullException.ThrowIfNull(secrets);
        ArgumentNullException.ThrowIfNull(providers);
        ArgumentNullException.ThrowIfNull(logger);
        this._accounts = accounts;
        this._secrets = secrets;
        this._providers = providers;
        this._logger = logger;
        // Defaults to the system clock; passing a fake provider makes the Created timestamp of new
        // accounts predictable.
        this._time = time ?? TimeProvider.System;
    }

    /// <summary>
    /// After disposal, WaitAsync on the semaphore throws ObjectDisposedException, so AddAsync and
    /// RemoveAsync stop working.
    /// </summary>
    public void Dispose() => this._gate.Dispose();

    /// <summary>
    /// Returns the stored rows as they are; HostingAccount carries no token, so nothing secret
    /// leaves through this call.
    /// </summary>
    public IReadOnlyList<HostingAccount> List() => this._accounts.LoadAccounts();

    /// <summary>
    /// Добавляет (или перелогинивает — совпадение провайдер+сервер+логин) учётку: сначала
    /// проверка токена, затем запись секрета и строки. Токен не пишется в лог и наружу.
    /// На отказе записи секрета строка не появляется; на отказе записи списка — добавление
    /// откатывается (секрет удаляется), чтобы не осталось висячего секрета.
    /// </summary>
    public async System.Threading.Tasks.Task<HostingResult<HostingAccount>> AddAsync(AddAccountRequest request, System.Threading.CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // An empty or whitespace-only token is rejected here, before any URL normalisation or
        // network call.
        if (string.IsNullOrWhiteSpace(request.Token) == true)
        {
            return HostingResult.Fail<HostingAccount>(HostingFailureKind.InvalidInput, Texts.Get("Hosting.AccountService.1"));
        }
        // Normalisation can fail for a bad URL; that failure is returned unchanged to the caller.
        var serverUrlResult = HostingServer.Normalize(request.Provider, request.ServerUrl);
        if (serverUrlResult.Failure is { } urlFailure)
        {
            return HostingResult.Fail<HostingAccount>(urlFailure);
        }
        var serverUrl = serverUrlResult.Value!;
        var provider = this._providers.Create(request.Provider, serverUrl);
        // The token is trimmed here and trimmed again for storage, so the secret equals exactly
        // what the provider accepted: " abc " is checked and stored as "abc".
        var user = await provider.GetCurrentUserAsync(request.Token.Trim(), cancellationToken).ConfigureAwait(false);
        if (user.Failure is { } checkFailure)
        {
            this.LogAddRejected(request.Provider, serverUrl, checkFailure.Kind);
            return HostingResult.Fail<HostingAccount>(checkFailure);
        }
        // The provider check runs before the lock so a slow network call does not block other adds
        // or removes; the list is re-read inside the lock to see their results.
        await this._gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var accounts = this._accounts.LoadAccounts().ToList();
            // The match needs the same provider enum, while server and login compare
            // case-insensitively: "Alice" and "alice" on the same normalised server count as a
            // relogin and reuse the existing id.
            var existing = accounts.FindIndex(a => a.Provider == request.Provider
                && string.Equals(a.ServerUrl, serverUrl, System.StringComparison.OrdinalIgnoreCase)
                && string.Equals(a.Login, user.Value!.Login, System.StringComparison.OrdinalIgnoreCase));
            // A new id is the first 12 of the 32 hex characters of a "N"-formatted Guid.
            var id = existing >= 0 ? accounts[existing].Id : System.Guid.NewGuid().ToString("N")[..12];
            // The secret is written before the list, so a secret-store failure returns early and
            // leaves the list untouched.
            var secretResult = await this._secrets.SetAsync(SecretKeys.ForAccount(id), request.Token.Trim(), cancellationToken).ConfigureAwait(false);
            if (secretResult.IsOk == false)
            {
                this.LogSecretFailed(id, secretResult.Status);
                return HostingResult.Fail<HostingAccount>(HostingFailureKind.SecretStore, secretResult.Message ?? Texts.Get("Hosting.AccountService.2"));
            }
            // On relogin the original Created time is kept, while the login, display name and auth
            // kind are replaced with the fresh values.
            var account = new HostingAccount(
                id, request.Provider, serverUrl, user.Value!.Login, user.Value.DisplayName, request.Auth, existing >= 0 ? accounts[existing].Created : this._time.GetUtcNow()
            );
            if (existing >= 0)
            {
                accounts[existing] = account;
            }
            else
            {
                accounts.Add(account);
            }
            try
            {
                this._accounts.SaveAccounts(accounts);
            }
            catch
            {
                // Секрет уже записан, а строки нет — откатываем новую запись.
                // При перелогине секрет уже перезаписан и не откатывается.
                if (existing < 0)
                {
                    // CancellationToken.None lets the cleanup run even when the caller's token has
                    // been cancelled.
                    await this._secrets.DeleteAsync(SecretKeys.ForAccount(id), System.Threading.CancellationToken.None).ConfigureAwait(false);
                }
                // The original save exception propagates to the caller; it is not turned into a
                // HostingResult.
                throw;
            }
            this.LogAdded(id, request.Provider, serverUrl, existing >= 0);
            return HostingResult.Ok(account);
        }
        finally
        {
            this._gate.Release();
        }
    }

    /// <summary>
    /// Удаляет учётку: секрет (NotFound трактуется как успех), строку из списка, висячие
    /// привязки на неё — из хранилища привязок.
    /// </summary>
    public async System.Threading.Tasks.Task<HostingResult<HostingAccount>> RemoveAsync(string accountId, System.Threading.CancellationToken cancellationToken)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        await this._gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var accounts = this._accounts.LoadAccounts().ToList();
            var index = accounts.FindIndex(a => a.Id == accountId);
            if (index < 0)
            {
                return HostingResult.Fail<HostingAccount>(HostingFailureKind.AccountNotFound, Texts.Format("Hosting.AccountService.3", accountId));
            }
            // Only Failed aborts the removal; NotFound and other statuses continue, so a row whose
            // secret is already gone can still be deleted.
            var deleteResult = await this._secrets.DeleteAsync(SecretKeys.ForAccount(accountId), cancellationToken).ConfigureAwait(false);
            if (deleteResult.Status == SecretStatus.Failed)
            {
                this.LogSecretFailed(accountId, deleteResult.Status);
                return HostingResult.Fail<HostingAccount>(HostingFailureKind.SecretStore, deleteResult.Message ?? Texts.Get("Hosting.AccountService.4"));
            }
            var removed = accounts[index];
            accounts.RemoveAt(index);
            // The row is saved before the bindings are cleaned, so a binding can briefly point at
            // an id that is no longer in the list.
            this._accounts.SaveAccounts(accounts);
            var bindings = this._accounts.LoadBindings();
            // Bindings are rewritten only when some value references the removed id, rebuilt with
            // ordinal key comparison.
            if (bindings.Values.Contains(accountId))
            {
                this._accounts.SaveBindings(bindings.Where(b => b.Value != accountId).ToDictionary(b => b.Key, b => b.Value, System.StringComparer.Ordinal));
            }
            this.LogRemoved(accountId, removed.Provider);
            return HostingResult.Ok(removed);
        }
        finally
        {
            this._gate.Release();
        }
    }

    /// <summary>
    /// Кандидаты по домену репо + привязка, если она ещё жива (учётка удалена — привязка
    /// считается отсутствующей: <see cref="AccountSelection.BoundAccountId"/>).
    /// </summary>
    public AccountSelection SelectFor(RemoteRepositoryRef remote)
    {
        ArgumentNullException.ThrowIfNull(remote);
        var bindings = this._accounts.LoadBindings();
        // Yields null when the repository has no binding; AccountSelector decides whether a bound
        // id still matches a live account.
        var bound = bindings.GetValueOrDefault(remote.Key);
        return AccountSelector.Select(this._accounts.LoadAccounts(), remote, bound);
    }

    /// <summary>Привязка репо к учётке; учётка обязана кандидатствовать по домену репо.</summary>
    public HostingResult<HostingAccount> BindRepository(RemoteRepositoryRef remote, string accountId)
    {
        ArgumentNullException.ThrowIfNull(remote);
        System.ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        // Passing no binding means only domain-based candidates count, so the chosen id must
        // belong to one of them.
        var candidates = AccountSelector.Select(this._accounts.LoadAccounts(), remote, null);
        var account = candidates.Candidates.FirstOrDefault(a => a.Id == accountId);
        if (account is null)
        {
            return HostingResult.Fail<HostingAccount>(
                HostingFailureKind.InvalidInput, Texts.Format("Hosting.AccountService.5", accountId, remote.Host)
            );
        }
        // Copied into a mutable ordinal dictionary; an existing binding for the same repository
        // key is overwritten.
        var bindings = this._accounts.LoadBindings().ToDictionary(b => b.Key, b => b.Value, System.StringComparer.Ordinal);
        bindings[remote.Key] = accountId;
        this._accounts.SaveBindings(bindings);
        return HostingResult.Ok(account);
    }

    public void UnbindRepository(RemoteRepositoryRef remote)
    {
        ArgumentNullException.ThrowIfNull(remote);
        var bindings = this._accounts.LoadBindings().ToDictionary(b => b.Key, b => b.Value, System.StringComparer.Ordinal);
        // The store is written only when the key was actually present.
        if (bindings.Remove(remote.Key) == true)
        {
            this._accounts.SaveBindings(bindings);
        }
    }

    public string? BoundAccountId(RemoteRepositoryRef remote)
    {
        ArgumentNullException.ThrowIfNull(remote);
        // Returns the raw stored id, even if that account has since been removed, unlike
        // SelectFor.
        return this._accounts.LoadBindings().GetValueOrDefault(remote.Key);
    }

    /// <summary>
    /// Достаёт токен учётки из секрет-хранилища. Нет учётки или секрета — ошибка.
    /// </summary>
    public async System.Threading.Tasks.Task<HostingResult<string>> GetTokenAsync(string accountId, System.Threading.CancellationToken cancellationToken)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        // Checking the list first makes an unknown id report AccountNotFound instead of a
        // secret-store error.
        if (this._accounts.LoadAccounts().All(a => a.Id != accountId) == true)
        {
            return HostingResult.Fail<string>(HostingFailureKind.AccountNotFound, Texts.Format("Hosting.AccountService.3", accountId));
        }
        var result = await this._secrets.GetAsync(SecretKeys.ForAccount(accountId), cancellationToken).ConfigureAwait(false);
        // An Ok status with a null value falls through and is treated as a failure.
        if (result.IsOk == true && result.Value is { } token)
        {
            return HostingResult.Ok(token);
        }
        this.LogSecretFailed(accountId, result.Status);
        // NotFound gets its own message; any other status uses the store's message, or a generic
        // text when that is null.
        var message = result.Status == SecretStatus.NotFound
            ? Texts.Get("Hosting.AccountService.6")
            : result.Message ?? Texts.Get("Hosting.AccountService.2");
        return HostingResult.Fail<string>(HostingFailureKind.SecretStore, message);
    }

    /// <summary>Повторная проверка токена учётки у провайдера.</summary>
    public async System.Threading.Tasks.Task<HostingResult<HostingUser>> TestAsync(string accountId, System.Threading.CancellationToken cancellationToken)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        var account = this._accounts.LoadAccounts().FirstOrDefault(a => a.Id == accountId);
        if (account is null)
        {
            return HostingResult.Fail<HostingUser>(HostingFailureKind.AccountNotFound, Texts.Format("Hosting.AccountService.3", accountId));
        }
        // GetTokenAsync checks that the account exists again and returns its failure unchanged.
        var token = await this.GetTokenAsync(accountId, cancellationToken).ConfigureAwait(false);
        if (token.Failure is { } tokenFailure)
        {
            return HostingResult.Fail<HostingUser>(tokenFailure);
        }
        var provider = this._providers.Create(account.Provider, account.ServerUrl);
        var user = await provider.GetCurrentUserAsync(token.Value!, cancellationToken).ConfigureAwait(false);
        // Only the failure kind is logged, which is null on success; the token and user data are
        // not.
        this.LogTested(accountId, user.Failure?.Kind);
        return user;
    }

    #region Логи

    // LogInformation — жизненный цикл успеха/отказа; Debug — рутинные проверки; Warning —
    // падение бэка секретов. Токены в аргументы не передаются.

    [LoggerMessage(EventId = 10200, EventName = "Hosting.AccountAdded", Level = LogLevel.Information,
        Message = "Account {AccountId} added: {Provider} {Server} (relogin: {Relogin})")]
    private partial void LogAdded(string accountId, HostingProviderKind provider, string server, bool relogin);

    [LoggerMessage(EventId = 10201, EventName = "Hosting.AccountRemoved", Level = LogLevel.Information,
        Message = "Account {AccountId} ({Provider}) removed")]
    private partial void LogRemoved(string accountId, HostingProviderKind provider);

    [LoggerMessage(EventId = 10202, EventName = "Hosting.AccountRejected", Level = LogLevel.Information,
        Message = "Token for {Provider} {Server} rejected: {Kind}")]
    private partial void LogAddRejected(HostingProviderKind provider, string server, HostingFailureKind kind);

    /// <summary>
    /// Also used when GetTokenAsync finds no secret, so NotFound lookups are logged at Warning
    /// level too.
    /// </summary>
    [LoggerMessage(EventId = 10203, EventName = "Hosting.AccountSecretFailed", Level = LogLevel.Warning,
        Message = "Secret store call for account {AccountId} ended with {Status}")]
    private partial void LogSecretFailed(string accountId, SecretStatus status);

    [LoggerMessage(EventId = 10204, EventName = "Hosting.AccountTested", Level = LogLevel.Debug,
        Message = "Account {AccountId} tested, failure: {Failure}")]
    private partial void LogTested(string accountId, HostingFailureKind? failure);

    #endregion
}

/// <summary>
/// Запрос добавления учётки. Токен строкой — но живёт только в этом кортеже/в памяти
/// до записи в секрет-хранилище; события, UI-состояние, логи — без него.
/// </summary>
public sealed record AddAccountRequest(
    HostingProviderKind Provider, string ServerUrl, string Token, AccountAuthKind Auth
)
{
    /// <summary>
    /// Overridden so that printing or logging the request leaves out Token, which a record's
    /// generated ToString would include.
    /// </summary>
    public override string ToString() =>
        $"AddAccountRequest {{ Provider = {this.Provider}, ServerUrl = {this.ServerUrl}, Auth = {this.Auth} }}";
}
