using System.Security.Cryptography;

namespace Graft.Application.Parsers;

/// <summary>
/// ECDSA P-256 signature over the exact, unchanged bytes of the catalog index, and the
/// matching key-pair generator the official signing code uses.
/// </summary>
/// <remarks>
/// <para>
/// The signature belongs to the bytes, never to a parsed form: a catalog that differs in a
/// single space fails. This is why the signature is verified on the bytes as returned by the
/// server before any JSON is read, and why this class takes a span, not an object model.
/// </para>
/// <para>
/// ECDSA is used rather than RSA: the keys are short enough that a public key can be
/// hardcoded in the source. The signature format is fixed
/// R‖S (IEEE P1363) rather than the platform's ASN.1 sequence, so a signature is the same 88
/// characters everywhere and the implementation is not a property of the library it was
/// produced with.
/// </para>
/// <para>
/// The keys travel as standard PKCS#8 and SPKI PEM.
/// </para>
/// </remarks>
public static class CatalogSignature
{
    /// <summary>
    /// Whether <paramref name="signatureBase64"/> is a signature, made with the key of
    /// <paramref name="publicKeyPem"/>, over <paramref name="content"/> exactly.
    /// </summary>
    /// <remarks>
    /// A malformed signature or key reads as <c>false</c>, the same as a wrong one: whatever a
    /// server sends, this answers, and the caller never has to tell the two apart. A null
    /// signature or a blank key is still an exception: that is a build defect,
    /// not a property of the catalog.
    /// </remarks>
    public static bool Verify(
        ReadOnlySpan<byte> content,
        string signatureBase64,
        string publicKeyPem)
    {
        ArgumentNullException.ThrowIfNull(signatureBase64);
        ArgumentException.ThrowIfNullOrWhiteSpace(publicKeyPem);

        byte[] signature;
        try
        {
            // Trimming lets a signature file that ends in a newline or has padding spaces still
            // decode; base64 text never carries meaningful whitespace at its ends.
            signature = Convert.FromBase64String(signatureBase64.Trim());
        }
        catch (FormatException)
        {
            // Malformed base64 is answered like a wrong signature, so a server cannot tell a
            // caller's parse failure from a rejection.
            return false;
        }

        using var ecdsa = ECDsa.Create();
        try
        {
            // A PEM that is not a key, or holds no EC key, throws ArgumentException here and so
            // also reads as a plain "no".
            ecdsa.ImportFromPem(publicKeyPem);
        }
        catch (ArgumentException)
        {
            return false;
        }

        // A P-256 signature in P1363 form is exactly 64 bytes; a DER-encoded signature of the same
        // key fails here even when it is otherwise valid.
        return ecdsa.VerifyData(
            content, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }

    /// <summary>The base64 signature of <paramref name="content"/> under
    /// <paramref name="privateKeyPem"/>: what a publisher uploads beside the catalog.</summary>
    public static string Sign(ReadOnlySpan<byte> content, string privateKeyPem)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(privateKeyPem);

        using var ecdsa = ECDsa.Create();
        // Unlike Verify, a bad private key throws: signing runs on the publisher's side, where a
        // broken key should stop the build.
        ecdsa.ImportFromPem(privateKeyPem);
        byte[] signature = ecdsa.SignData(
            content, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return Convert.ToBase64String(signature);
    }

    /// <summary>A new key pair, as PEM: the private part (PKCS#8) for the publisher, the public
    /// part (SPKI) for the application.</summary>
    /// <remarks>
    /// P-256. <c>ECDsa</c> derives from <c>AsymmetricAlgorithm</c>, which implements
    /// <c>IDisposable</c>, so the <c>using</c> is required.
    /// </remarks>
    public static (string PrivateKeyPem, string PublicKeyPem) CreateKeyPair()
    {
        // The curve is named here only; Sign and Verify take whatever curve the PEM carries.
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return (ecdsa.ExportPkcs8PrivateKeyPem(), ecdsa.ExportSubjectPublicKeyInfoPem());
    }
}
