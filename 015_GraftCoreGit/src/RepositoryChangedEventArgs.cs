namespace Graft.Core.Git;

/// <summary>Details of a semantic repository-state change.</summary>
public sealed class RepositoryChangedEventArgs(RepositoryChangeKinds kinds) : EventArgs
{
	/// <summary>The coalesced state-change categories.</summary>
	public RepositoryChangeKinds Kinds { get; } = kinds;

	/// <summary>Determines whether any requested category is present.</summary>
	public bool Affects(RepositoryChangeKinds kinds) => (Kinds & kinds) != 0;
}
