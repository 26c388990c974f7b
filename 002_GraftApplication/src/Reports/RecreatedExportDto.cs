/*
 * Holds an old and a new string as a single report record.
 */
namespace Graft.Application.Reports;
public sealed record RecreatedExportDto(string Old, string New);
