/*
 * Create stamps ReportSchema.Version onto an ErrorDto built from the given code, exit code and
 * message.
 */
namespace Graft.Application.Reports;

public sealed record ErrorReport(int SchemaVersion, ErrorDto Error)
{
    public static ErrorReport Create(string code, int exitCode, string message) =>
        new(SchemaVersion: ReportSchema.Version, new ErrorDto(code, exitCode, message));
}
