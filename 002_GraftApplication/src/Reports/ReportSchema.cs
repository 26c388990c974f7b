namespace Graft.Application.Reports;

/// <summary>
/// Identifies the shape of machine-readable Graft output.
/// </summary>
public static class ReportSchema
{
    /// <summary>
    /// The version written as a structured inspection report's <c>schemaVersion</c> member, bumped only
    /// when a member a consumer depends on changes meaning or shape. Added members do not change it.
    /// </summary>
    public const int Version = 1;
}
