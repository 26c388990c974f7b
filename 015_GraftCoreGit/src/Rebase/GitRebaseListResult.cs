/*
 * Immutable result pairing an operation Status and Message with a read-only list of rebase
 * commits.
 */
using System.Collections.Generic;

namespace Graft.Core.Git.Rebase;

public sealed record GitRebaseListResult(
   GitOperationStatus                 Status,
   string                             Message,
   IReadOnlyList<GitRebaseCommit> Commits);
