namespace Graft.Licensing;

/// <summary>Why a token was refused.</summary>
public enum TokenProblem
{
    /// <summary>Too few parts, not base64, or no payload inside it.</summary>
    Malformed,

    /// <summary>The signature does not verify against the key we ship.</summary>
    BadSignature,

    /// <summary>Signed properly, but for another machine.</summary>
    OtherDevice,
}
