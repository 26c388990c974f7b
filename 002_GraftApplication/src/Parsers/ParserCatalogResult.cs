using System;
using System.Collections.Generic;

namespace Graft.Application.Parsers;

/// <summary>The outcome of reading the catalog: <see cref="ParserCatalogStatus"/> plus the entries read when it succeeded.</summary>
public sealed record ParserCatalogResult(ParserCatalogStatus Status, IReadOnlyList<ParserCatalogEntry> Entries)
{
    /// <summary>Whether the catalog loaded.</summary>
    public bool Succeeded => Status == ParserCatalogStatus.Succeeded;

    /// <summary>Creates the failure result for <paramref name="status"/> with no entries.</summary>
    public static ParserCatalogResult Fail(ParserCatalogStatus status) => new(status, Array.Empty<ParserCatalogEntry>());
}
