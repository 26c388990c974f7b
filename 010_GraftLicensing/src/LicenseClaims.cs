namespace Graft.Licensing;

/// <summary>What a signed token says: whose licence, of which kind, for which device, until when.</summary>
public sealed record LicenseClaims(
    LicenseKind Kind,
    string? Holder,
    DateTimeOffset IssuedAt,
    DateTimeOffset? LicenseUntil,
    string DeviceId,
    DateTimeOffset? UpdatesUntil = null);
