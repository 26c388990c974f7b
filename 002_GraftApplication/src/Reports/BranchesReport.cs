/*
 * Holds the branch listing that BranchesReportMapper builds from a git branch snapshot, with
 * Command set to "branches".
 */
namespace Graft.Application.Reports;

public sealed record BranchesReport(
    int SchemaVersion,
    string Command,
    string? Current,
    bool Detached,
    IReadOnlyList<BranchDto> Branches);
