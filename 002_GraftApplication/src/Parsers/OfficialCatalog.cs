namespace Graft.Application.Parsers;

/// <summary>
/// The official parsers catalog: what <em>Côté Parsers</em> reads, and the key whose signature
/// it requires.
/// </summary>
/// <remarks>
/// <para>
/// The two values go together and are set together: an address with no key never reads it
/// (<see cref="ParserCatalog"/> downloads nothing it cannot verify), and a key with no address
/// is unusable. Rotating the key therefore ships as an application update, which is also
/// what makes rotation expensive enough to be careful about.
/// </para>
/// <para>
/// Replace <see cref="Address"/> and <see cref="PublicKeyPem"/> with the real hosting and the
/// PEM of the matching key; until then catalog reading is off, the same situation as an
/// application that could not reach that server.
/// </para>
/// </remarks>
public static class OfficialCatalog
{
    /// <summary>
    /// The folder holding the catalog, as an absolute address with a trailing slash.
    /// </summary>
    public static Uri? Address { get; } = null;

    /// <summary>
    /// The SPKI PEM of ECDSA P-256 public key whose private half signs <see cref="Address"/>.
    /// </summary>
    /// <remarks>
    /// The private half stays with the publisher and is never in this repository: a key
    /// published here verifies nothing that anyone else signed.
    /// </remarks>
    public static string? PublicKeyPem { get; } = null;
}
