using System;
using System.Collections.Generic;

namespace Graft.Application.Parsers;

/// <summary>
/// One bundle listed in the parser catalog.
/// </summary>
/// <param name="Id">A stable identifier for the bundle.</param>
/// <param name="Name">The display name.</param>
/// <param name="Version">The release version (free-form).</param>
/// <param name="Description">One line: what the bundle reads and where it comes from.</param>
/// <param name="Extensions">Every file extension the bundle's formats claim.</param>
/// <param name="Url">Where to download the bundle archive.</param>
/// <param name="Sha256">The expected hex SHA-256 of that archive.</param>
/// <param name="Size">The archive's byte size.</param>
public sealed record ParserCatalogEntry(
    string Id,
    string Name,
    string Version,
    string Description,
    IReadOnlyList<string> Extensions,
    Uri Url,
    string Sha256,
    long Size);
