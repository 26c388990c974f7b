/*
 * Reports a command's status and message; Path defaults to null when omitted.
 */
namespace Graft.Application.Reports;

public sealed record FeatureOperationReport(
    int SchemaVersion,
    string Command,
    string Status,
    string Message,
    string? Path = null);
