/*
 * Does real filesystem work for Git discovery. Executable checks are passed to
 * GitExecutableLocator, and subdirectories are found by name prefix.
 */
namespace Graft.Core.Git;

/// <summary>Real Git discovery filesystem operations.</summary>
public sealed class PhysicalGitDiscoveryFileSystem : IGitDiscoveryFileSystem
{
	/// <inheritdoc />
	public bool IsExecutableFile(string path) => GitExecutableLocator.IsExecutableFile(path);

	/// <inheritdoc />
	public IReadOnlyList<string> SubdirectoriesStartingWith(string parent, string prefix)
	{
		try
		{
			// The prefix becomes a wildcard, so "Git" matches "Git-2.4". A missing parent, or an
			// I/O, permission or argument error, gives an empty list.
			return Directory.Exists(parent)
				? Directory.GetDirectories(parent, prefix + "*")
				: [];
		}
		catch (Exception exception) when (exception is IOException
			or UnauthorizedAccessException
			or ArgumentException)
		{
			return [];
		}
	}
}
