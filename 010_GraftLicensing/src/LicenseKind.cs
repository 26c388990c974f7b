namespace Graft.Licensing;

/// <summary>Which kind of artefact a signed token represents.</summary>
public enum LicenseKind
{
    /// <summary>A trial.</summary>
    Trial,

    /// <summary>A licence the customer paid for.</summary>
    License,
}
