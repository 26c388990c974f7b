namespace Graft.Licensing;

/// <summary>How much of Graft is available, why, and on the strength of which claims.</summary>
public sealed record LicenseStatus(LicenseMode Mode, LockReason Reason, LicenseClaims? Claims)
{
    /// <summary>How long a token may go without being refreshed from the server.</summary>
    public static readonly TimeSpan MaxOffline = TimeSpan.FromDays(14);

    /// <summary>Works out the mode at <paramref name="now"/> for a build made on <paramref name="buildDate"/>.</summary>
    public static LicenseStatus Evaluate(LicenseClaims? claims, DateTimeOffset now, DateTimeOffset buildDate)
    {
        if (claims is null)
        {
            return new(LicenseMode.Locked, LockReason.NoLicense, null);
        }

        if (now - claims.IssuedAt > MaxOffline)
        {
            return new(LicenseMode.Locked, LockReason.OfflineTooLong, claims);
        }

        if (claims.LicenseUntil is { } until && now > until)
        {
            // A trial that runs out leaves the everyday features; a paid licence that runs out locks.
            return claims.Kind == LicenseKind.Trial
                ? new(LicenseMode.Basic, LockReason.TrialEnded, claims)
                : new(LicenseMode.Locked, LockReason.LicenseEnded, claims);
        }

        if (claims.UpdatesUntil is { } updates && buildDate > updates)
        {
            return new(LicenseMode.Locked, LockReason.BuildAfterUpdates, claims);
        }

        return new(LicenseMode.Full, LockReason.None, claims);
    }

    /// <summary>Whole days until the licence ends, rounded up; null when it does not end or there is none.</summary>
    public int? DaysLeft(DateTimeOffset now) =>
        Claims?.LicenseUntil is { } until ? Math.Max(0, (int)Math.Ceiling((until - now).TotalDays)) : null;
}
