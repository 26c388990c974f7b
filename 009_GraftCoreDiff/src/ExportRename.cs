namespace Graft.Core.Diff;

/// <summary>
/// Describes a unique structural relationship between removed and added exports.
/// </summary>
/// <param name="Old">Logical old path.</param>
/// <param name="New">Logical new path.</param>
public sealed record ExportRename(ModelPath Old, ModelPath New);
