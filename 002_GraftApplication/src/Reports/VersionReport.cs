/*
 * Immutable record carrying a version string with the schema version and command name.
 */
namespace Graft.Application.Reports;

public sealed record VersionReport(int SchemaVersion, string Command, string Version);
