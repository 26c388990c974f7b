/*
 * Holds an error's code, exit code and message, nested inside ErrorReport.
 */
namespace Graft.Application.Reports;

public sealed record ErrorDto(string Code, int ExitCode, string Message);
