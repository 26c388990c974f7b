/*
 * Asynchronous, cancellable key-value store for secret strings; set, get and delete each report
 * their outcome through a SecretResult.
 */
namespace Graft.Hosting.Secrets;

public interface ISecretStore
{
    string Name { get; }

    Task<SecretResult> SetAsync(
        string key,
        string secret,
        CancellationToken cancellationToken);

    Task<SecretResult> GetAsync(
        string key,
        CancellationToken cancellationToken);

    Task<SecretResult> DeleteAsync(
        string key,
        CancellationToken cancellationToken);
}
