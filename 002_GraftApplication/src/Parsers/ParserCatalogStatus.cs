namespace Graft.Application.Parsers;

/// <summary>The outcome of a parser catalog operation.</summary>
public enum ParserCatalogStatus
{
    /// <summary>
    /// The order of the members is kept, because callers may compare or store these values as
    /// integers.
    /// </summary>
    Succeeded,
    NotConfigured,
    Unreachable,
    BadSignature,
    Invalid,
    Corrupted,
    WriteFailed,
}
