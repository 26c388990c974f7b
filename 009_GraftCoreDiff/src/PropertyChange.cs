/*
 * Holds one property change: its path, kind, old and new values, and category.
 */
using Graft.Core.Model;
using Graft.Core.Text;

namespace Graft.Core.Diff;

public sealed record PropertyChange(ModelPath Path, ChangeKind Change, PropertyValue? Old, PropertyValue? New, ChangeCategory Category = ChangeCategory.Content);
