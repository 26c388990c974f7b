namespace Graft.Licensing;

/// <summary>What the reader made of a token, and whether it is ours.</summary>
public sealed record TokenRead(LicenseClaims? Claims, TokenProblem? Problem)
{
    /// <summary>A token that checked out, and the claims inside it.</summary>
    public static TokenRead Accepted(LicenseClaims claims) =>
        new(claims, null);

    /// <summary>A token that did not, and no claims to speak of.</summary>
    public static TokenRead Refused(TokenProblem problem) =>
        new(null, problem);
}
