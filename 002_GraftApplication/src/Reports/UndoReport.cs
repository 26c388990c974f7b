/*
 * Immutable record describing an undo command's outcome, with schema version, status, applied flag
 * and branch details.
 */
namespace Graft.Application.Reports;

public sealed record UndoReport(
    int SchemaVersion,
    string Command,
    string Status,
    bool Applied,
    string? Message,
    string? Branch,
    string? From,
    string? To,
    string? UndoneOperation,
    string? Mode);
