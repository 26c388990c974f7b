using Microsoft.Extensions.Logging;

namespace Graft.Hosting.Secrets;

/// <summary>
/// Builds the secret store the application uses: the platform stores as a chain, this platform's
/// own first. A store answering <see cref="SecretStatus.Unavailable"/> hands the call to the next
/// one; any other answer (NotFound and Failed included) is final. With no store reachable the
/// chain answers Unavailable.
/// </summary>
public static class SecretStoreFactory
{
    public static ISecretStore Create(ILoggerFactory loggerFactory)
    {
        ArgumentNullException.ThrowIfNull(loggerFactory);
        ISecretStore linux = new LinuxSecretServiceStore(loggerFactory.CreateLogger<LinuxSecretServiceStore>());
        ISecretStore mac = new MacKeychainStore(loggerFactory.CreateLogger<MacKeychainStore>());
        return new SecretStoreChain(OperatingSystem.IsMacOS() ? [mac, linux] : [linux, mac]);
    }
}

/// <summary>Asks each store in turn, moving on only when a store is unavailable.</summary>
internal sealed class SecretStoreChain(IReadOnlyList<ISecretStore> stores) : ISecretStore
{
    public string Name => string.Join(" / ", stores.Select(s => s.Name));

    public Task<SecretResult> SetAsync(string key, string secret, CancellationToken cancellationToken) =>
        FirstAvailableAsync(s => s.SetAsync(key, secret, cancellationToken));

    public Task<SecretResult> GetAsync(string key, CancellationToken cancellationToken) =>
        FirstAvailableAsync(s => s.GetAsync(key, cancellationToken));

    public Task<SecretResult> DeleteAsync(string key, CancellationToken cancellationToken) =>
        FirstAvailableAsync(s => s.DeleteAsync(key, cancellationToken));

    private async Task<SecretResult> FirstAvailableAsync(Func<ISecretStore, Task<SecretResult>> call)
    {
        SecretResult? last = null;
        foreach (var store in stores)
        {
            last = await call(store).ConfigureAwait(false);
            if (last.Status != SecretStatus.Unavailable)
            {
                return last;
            }
        }

        return last ?? SecretResult.Unavailable(Graft.Core.Text.Texts.Get("Hosting.LinuxSecretServiceStore.34"));
    }
}
