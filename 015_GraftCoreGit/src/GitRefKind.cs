/*
 * Classifies a Git reference as HEAD, a local or remote branch, a tag or the stash.
 */
namespace Graft.Core.Git;

public enum GitRefKind
{
    Head,
    Branch,
    RemoteBranch,
    Tag,
    Stash
}
