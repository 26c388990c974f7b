/*
 * Secret store outcomes, telling a missing key apart from an unavailable store.
 */
namespace Graft.Hosting.Secrets;

public enum SecretStatus
{
    Ok,
    NotFound,
    Unavailable,
    Failed,
}
