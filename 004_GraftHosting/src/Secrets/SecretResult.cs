using System.Diagnostics.CodeAnalysis;
using Graft.Core.Text;

namespace Graft.Hosting.Secrets;

/// <summary>How a read or write against a secret store turned out.</summary>
public enum SecretStatus
{
    /// <summary>The operation succeeded; for a read, <see cref="SecretResult.Value"/> holds the secret.</summary>
    Ok,

    /// <summary>The store reached the platform facility and it holds no secret under that key.</summary>
    NotFound,

    /// <summary>
    /// The platform facility could not be reached at all -- no desktop secret service is
    /// running, the tool is missing, or the store does not apply on this platform. The resolver
    /// uses this status, and only this status, to fall back to the next store: a secret that is
    /// absent is a real answer, while an unreachable keychain is not an answer at all.
    /// </summary>
    Unavailable,

    /// <summary>The facility was reached, but the operation itself failed.</summary>
    Failed
}

/// <summary>
/// The result of one operation against a single secret store.
/// </summary>
/// <remarks>
/// Deliberately not a bare secret string: <see cref="SecretStatus.NotFound"/> and
/// <see cref="SecretStatus.Unavailable"/> must stay distinguishable, because the former is an
/// authoritative answer while the latter means "ask the next store".
/// </remarks>
public sealed record SecretResult(SecretStatus Status, string? Value = null, string? Message = null)
{
    /// <summary>Whether the operation completed.</summary>
    public bool IsOk => Status == SecretStatus.Ok;

    /// <summary>A successful operation; <paramref name="value"/> carries the secret for a read.</summary>
    public static SecretResult Ok(string? value = null) => new(SecretStatus.Ok, value);

    /// <summary>A reached store that holds nothing under the requested key.</summary>
    public static SecretResult NotFound() => new(SecretStatus.NotFound, Message: Texts.Get("Hosting.SecretResult.40"));

    /// <summary>A store whose facility could not be reached; <paramref name="message"/> says why.</summary>
    public static SecretResult Unavailable(string message) => new(SecretStatus.Unavailable, Message: message);

    /// <summary>An operation that was reached but did not succeed.</summary>
    public static SecretResult Failed(string message) => new(SecretStatus.Failed, Message: message);

    // The value may be a secret, so only the status appears in the text form.
    public override string ToString() => $"SecretResult {{ Status = {Status} }}";
}
