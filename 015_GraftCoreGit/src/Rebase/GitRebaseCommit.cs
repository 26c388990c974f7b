/*
 * Immutable value-compared record holding a rebase commit's Oid and Subject text.
 */
namespace Graft.Core.Git.Rebase;

public sealed record GitRebaseCommit(
   string Oid,
   string Subject);
