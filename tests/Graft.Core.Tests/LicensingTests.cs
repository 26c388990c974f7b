/*
 * Tests license evaluation, token reading and key normalisation against the fixed clock Now.
 * Claims builds LicenseClaims with a fixed holder and device. Its issue time, end time and
 * optional updates end are day offsets from Now. The theory passes Evaluate the claims, Now, and a
 * second time one day before Now.
 */
using System.Security.Cryptography;
using System.Text;
using Graft.Licensing;

namespace Graft.Core.Tests;

public class LicensingTests
{
    private static readonly DateTimeOffset Now = new(2026, 6, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// A null updatesDays leaves the updates end unset; a value becomes Now plus that many days.
    /// </summary>
    private static LicenseClaims Claims(LicenseKind kind, int untilDays, int issuedDaysAgo = 1, int? updatesDays = null) =>
        new(kind, "Ann", Now.AddDays(-issuedDaysAgo), Now.AddDays(untilDays), "device", updatesDays is { } u ? Now.AddDays(u) : null);

    /// <summary>
    /// Each row isolates one reason. An ended license locks, while an ended trial drops to Basic
    /// instead. Issued 20 days ago locks as offline too long, where 1 day does not. An updates end
    /// 10 days back locks with BuildAfterUpdates.
    /// </summary>
    [Theory]
    [InlineData(LicenseKind.License, 30, 1, null, LicenseMode.Full, LockReason.None)]
    [InlineData(LicenseKind.License, -1, 1, null, LicenseMode.Locked, LockReason.LicenseEnded)]
    [InlineData(LicenseKind.Trial, -1, 1, null, LicenseMode.Basic, LockReason.TrialEnded)]
    [InlineData(LicenseKind.License, 30, 20, null, LicenseMode.Locked, LockReason.OfflineTooLong)]
    [InlineData(LicenseKind.License, 30, 1, -10, LicenseMode.Locked, LockReason.BuildAfterUpdates)]
    public void EvaluatesEachReason(LicenseKind kind, int untilDays, int issuedDaysAgo, int? updatesDays, LicenseMode mode, LockReason reason)
    {
        var status = LicenseStatus.Evaluate(Claims(kind, untilDays, issuedDaysAgo, updatesDays), Now, Now.AddDays(-1));

        Assert.Equal((mode, reason), (status.Mode, status.Reason));
    }

    [Fact]
    public void NoClaimsIsLockedAndDaysLeftRoundsUp()
    {
        Assert.Equal(LockReason.NoLicense, LicenseStatus.Evaluate(null, Now, Now).Reason);
        // LicenseUntil is 30 hours ahead, that is 1.25 days, which DaysLeft rounds up to 2.
        var status = LicenseStatus.Evaluate(Claims(LicenseKind.Trial, 3) with { LicenseUntil = Now.AddHours(30) }, Now, Now);
        Assert.Equal(2, status.DaysLeft(Now));
    }

    [Fact]
    public void RefusesMalformedAndBadlySignedTokens()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The payload is base64 of claims JSON with its '=' padding stripped.
        string payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(
            """{"kind":"License","holder":"Ann","issuedAt":"2026-06-01T00:00:00Z","deviceId":"device"}""")).TrimEnd('=');

        Assert.Equal(TokenProblem.Malformed, LicenseToken.Read("one-part", key, "device").Problem);
        // A token without a dot and one whose first part has characters outside base64 are both
        // Malformed.
        Assert.Equal(TokenProblem.Malformed, LicenseToken.Read("@@@.AAAA", key, "device").Problem);
        Assert.Equal(TokenProblem.Malformed, LicenseToken.Read("bm90IGpzb24.AAAA", key, "device").Problem);
        // A well-formed payload whose signature does not verify gives BadSignature and returns no
        // claims.
        var refused = LicenseToken.Read(payload + ".AAAA", key, "device");
        Assert.Equal(TokenProblem.BadSignature, refused.Problem);
        Assert.Null(refused.Claims);
        // Passing null as the key still gives BadSignature for the same token.
        Assert.Equal(TokenProblem.BadSignature, LicenseToken.Read(payload + ".AAAA", null, "device").Problem);
    }

    [Fact]
    public void NormalizesKeys()
    {
        // Normalize trims, drops dashes and uppercases. A character such as '!' or a blank key
        // gives null.
        Assert.Equal("ABCD1234", LicenseKey.Normalize(" abcd-1234 "));
        Assert.Null(LicenseKey.Normalize("ab!c"));
        Assert.Null(LicenseKey.Normalize("  "));
    }
}
