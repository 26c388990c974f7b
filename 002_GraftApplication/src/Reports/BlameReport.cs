using System.Collections.Generic;

namespace Graft.Application.Reports;

/// <summary>
/// Wire payload for <c>graft inspect blame &lt;rev&gt; --path &lt;p&gt;
/// [--max N]</c>: one <c>graft-inspect-blame</c> v1 file with the
/// queried revision at the root — <c>schemaVersion</c> is this record's
/// first property; producers emit nothing ahead of the document.
/// </summary>
public sealed record BlameReport(
    int SchemaVersion,
    string Command,
    string Path,
    string Revision,
    bool Truncated,
    IReadOnlyList<BlameLineDto> Lines)
{
    /// <summary>Versioned envelope.</summary>
    public int SchemaVersion { get; init; } = SchemaVersion;

    /// <summary>The verb that produced this report; always <c>inspect blame</c>.</summary>
    public string Command { get; init; } = Command;

    /// <summary>The path argument exactly as passed — the revision-relative display path.</summary>
    public string Path { get; init; } = Path;

    /// <summary>
    /// The queried revision text (<c>^0</c> canonicalized to
    /// <c>HEAD^0</c>); empty when no <c>REVISION</c> argument was given
    /// on a clean tree (working-tree mode).
    /// </summary>
    public string Revision { get; init; } = Revision;

    /// <summary>True when <c>--max</c> clipped the result below the full line set.</summary>
    public bool Truncated { get; init; } = Truncated;

    /// <summary>
    /// Blamed lines sorted by ascending <see cref="BlameLineDto.Line"/>;
    /// empty for an empty (zero-length) file.
    /// </summary>
    public IReadOnlyList<BlameLineDto> Lines { get; init; } = Lines;
}
