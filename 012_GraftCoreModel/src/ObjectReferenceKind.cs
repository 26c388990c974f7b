namespace Graft.Core.Model;

/// <summary>What an <see cref="ObjectReference"/> points at.</summary>
public enum ObjectReferenceKind
{
    /// <summary>
    /// Zero is the default, so an unset kind reads as Null.
    /// </summary>
    Null = 0,
    Import = 1,
    Export = 2,
}
