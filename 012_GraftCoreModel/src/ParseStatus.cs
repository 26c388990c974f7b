namespace Graft.Core.Model;

/// <summary>How far something could be parsed.</summary>
public enum ParseStatus
{
    /// <summary>
    /// Zero is the default, so an unset status reads as Parsed.
    /// </summary>
    Parsed = 0,
    PartiallyParsed = 1,
    Unparsed = 2,
}
