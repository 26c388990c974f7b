namespace Graft.Application.Repositories;

using Graft.Core.Diff;
using Graft.Core.Git;
using Graft.Core.Model;

/// <summary>
/// One commit that changed the selected property. <paramref name="Old"/> and
/// <paramref name="New"/> are the property's own value at that commit (null on
/// the respective side when the property was added or removed then) -- the
/// per-property "was, then is" strip the properties panel shows, driven straight
/// off the commit selected in the list.
/// </summary>
public sealed record PropertyHistoryEntry(
    GitPathRevision Commit,
    ModelPath Path,
    ChangeKind Change,
    PropertyValue? Old,
    PropertyValue? New);
