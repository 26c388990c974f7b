/*
 * Record grouping a repository's work tree root, git directory and common directory.
 */
namespace Graft.Core.Git;

public sealed record RepositoryLocation(string WorkTreeRoot, string GitDirectory, string CommonDirectory);
