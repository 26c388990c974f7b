/*
 * Failure categories a hosting operation can report, from invalid input to unsupported features.
 */
namespace Graft.Hosting;

public enum HostingFailureKind
{
    InvalidInput,
    Unauthorized,
    Forbidden,
    NotFound,
    RateLimited,
    Network,
    InvalidResponse,
    Http,
    SecretStore,
    NotSupported,
    AccountNotFound,
}
