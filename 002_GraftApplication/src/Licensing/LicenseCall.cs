namespace Graft.Application.Licensing;

/// <summary>
/// What a call to the licence server came back with. At most one of <paramref name="Token"/> and
/// <paramref name="Problem"/> is set; with neither, the call did not get an answer at all and
/// <paramref name="Offline"/> says so.
/// </summary>
public sealed record LicenseCall(string? Token, string? Problem, bool Offline)
{
    /// <summary>
    /// Issued and Refused always leave Offline false; a Refused call still got an answer, so
    /// callers treat it as the server's word rather than a dropped connection.
    /// </summary>
    public static LicenseCall Issued(string token) => new(token, null, false);
    public static LicenseCall Refused(string problem) => new(null, problem, false);

    /// <summary>The server could not be reached, or did not answer.</summary>
    public static LicenseCall Unreachable { get; } = new(null, null, true);
}
