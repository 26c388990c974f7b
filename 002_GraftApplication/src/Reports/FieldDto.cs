/*
 * Names a field with its array index and a value that may be null.
 */
namespace Graft.Application.Reports;

public sealed record FieldDto(string Name, int ArrayIndex, ValueDto? Value);
