/*
 * Immutable value describing a repository: name, clone URL, description, privacy, optional update
 * time.
 */
namespace Graft.Hosting.Providers;

public sealed record HostedRepository(
	    string FullName,
	    string CloneUrl,
	    string Description,
	    bool IsPrivate,
	    DateTimeOffset? Updated);
