namespace Graft.Licensing;

/// <summary>
/// Why <see cref="LicenseMode.Locked"/> was the mode, as a value a caller can switch on
/// without comparing words.
/// </summary>
public enum LockReason
{
    /// <summary>
    /// Not locked. Also what a value reads as when someone has not set one.
    /// </summary>
    None,

    /// <summary>
    /// There is no licence at all.
    /// </summary>
    NoLicense,
    /// <summary>
    /// The trial has run out.
    /// </summary>
    TrialEnded,
    /// <summary>
    /// Offline for longer than allowed.
    /// </summary>
    OfflineTooLong,
    /// <summary>
    /// A paid licence has run out.
    /// </summary>
    LicenseEnded,

    /// <summary>This build is newer than the updates the licence covers.</summary>
    BuildAfterUpdates,
}
