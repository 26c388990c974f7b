/*
 * Pairs a field name with its old and new values; either may be null.
 */
namespace Graft.Application.Reports;

public sealed record FieldChangeDto(string Field, ValueDto? Old, ValueDto? New);
