namespace Graft.Licensing;

/// <summary>How much of Graft is available right now.</summary>
public enum LicenseMode
{
    /// <summary>
    /// Every feature is available.
    /// </summary>
    Full,

    /// <summary>
    /// Everyday features only. The trial's running-out posture.
    /// </summary>
    Basic,
    /// <summary>
    /// Nothing is available; LockReason says why.
    /// </summary>
    Locked,
}
