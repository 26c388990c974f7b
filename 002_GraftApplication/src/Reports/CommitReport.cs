namespace Graft.Application.Reports;

/// <summary>
/// Outcome of a finished commit (<c>graft.commit/v1</c>). Carries the new commit's <c>Oid</c>, whether the amend flag was
/// set, and the committed message.
/// </summary>
/// <param name="SchemaVersion">Schema version; currently 1.</param>
/// <param name="Command">Command discriminator, e.g. <c>"commit"</c>.</param>
/// <param name="Status">Outcome of the commit operation as a stable name.</param>
/// <param name="Oid">New commit OID.</param>
/// <param name="Amended">True when the commit was a history rewrite of HEAD (`--amend`).</param>
/// <param name="Message">Committed message.</param>
public sealed record CommitReport(int SchemaVersion, string Command, string Status, string Oid, bool Amended, string Message);
