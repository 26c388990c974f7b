using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Graft.Licensing;

/// <summary>
/// Reads a token of the form <c>payload.signature</c>, both base64url: the payload is the claims'
/// JSON, the signature an ECDSA P-256/SHA-256 signature over the payload part's text.
/// </summary>
public static class LicenseToken
{
    public static TokenRead Read(string token, ECDsa? key, string deviceId)
    {
        ArgumentNullException.ThrowIfNull(token);
        string[] parts = token.Trim().Split('.');
        if (parts.Length != 2 || !TryDecode(parts[0], out byte[] payload) || !TryDecode(parts[1], out byte[] signature))
        {
            return TokenRead.Refused(TokenProblem.Malformed);
        }

        LicenseClaims? claims;
        try
        {
            claims = JsonSerializer.Deserialize(payload, LicensingJsonContext.Default.LicenseClaims);
        }
        catch (JsonException)
        {
            claims = null;
        }

        if (claims is null)
        {
            return TokenRead.Refused(TokenProblem.Malformed);
        }

        // Without a key nothing can be verified, so nothing is accepted.
        if (key is null || !key.VerifyData(Encoding.ASCII.GetBytes(parts[0]), signature, HashAlgorithmName.SHA256))
        {
            return TokenRead.Refused(TokenProblem.BadSignature);
        }

        return string.Equals(claims.DeviceId, deviceId, StringComparison.Ordinal)
            ? TokenRead.Accepted(claims)
            : TokenRead.Refused(TokenProblem.OtherDevice);
    }

    private static bool TryDecode(string part, out byte[] bytes)
    {
        string padded = part.Replace('-', '+').Replace('_', '/');
        padded = padded.PadRight(padded.Length + (4 - padded.Length % 4) % 4, '=');
        bytes = new byte[padded.Length];
        if (part.Length == 0 || !Convert.TryFromBase64String(padded, bytes, out int written))
        {
            return false;
        }

        bytes = bytes[..written];
        return true;
    }
}
