/*
 * Takes a cheap snapshot of Git state files so two samples can be compared. Each file adds its
 * size and last-write time to one of four hashes: refs, config, operation and index.
 * DifferenceFrom then turns the hashes that differ into change kinds. A missing or unreadable file
 * adds -1 and a failed enumeration adds -2, so a file that disappears still changes the hash.
 * HashCode is seeded per process, so fingerprints are only comparable within one process.
 */
using System.IO;
using System.Linq;

namespace Graft.Core.Git;

/// <summary>
/// A fingerprint of the mutable repository-state files Graft depends on,
/// covering refs, linked-worktree heads, configuration, in-progress
/// operations and the index.
/// </summary>
public sealed record RepositoryFingerprint(
	long Index,
	long Refs,
	long Config,
	long Operation)
{
	/// <summary>Captures the current metadata fingerprint for a discovered repository.</summary>
	public static RepositoryFingerprint Take(RepositoryLocation location)
	{
		ArgumentNullException.ThrowIfNull(location);

		// Per-worktree entries are read from gitDirectory: HEAD, config.worktree, the index and
		// operation markers. Shared entries are read from commonDirectory.
		string gitDirectory = location.GitDirectory;
		string commonDirectory = location.CommonDirectory;

		HashCode references = new();
		AddFile(ref references, Path.Combine(gitDirectory, "HEAD"));
		AddFile(ref references, Path.Combine(commonDirectory, "packed-refs"));
		AddFile(ref references, Path.Combine(commonDirectory, "FETCH_HEAD"));
		AddTree(ref references, Path.Combine(commonDirectory, "refs"));
		AddWorktrees(ref references, Path.Combine(commonDirectory, "worktrees"));

		HashCode configuration = new();
		AddFile(ref configuration, Path.Combine(commonDirectory, "config"));
		AddFile(ref configuration, Path.Combine(gitDirectory, "config.worktree"));

		HashCode operation = new();
		foreach (string entry in _operationEntries)
		{
			string candidate = Path.Combine(gitDirectory, entry);
			AddFile(ref operation, candidate);
			// FileInfo reports false for a directory, so AddFile adds -1 for "rebase-merge" and
			// similar entries. This flag is what records that the directory is present.
			operation.Add(Directory.Exists(candidate));
		}

		HashCode index = new();
		AddFile(ref index, Path.Combine(gitDirectory, "index"));

		return new RepositoryFingerprint(
			index.ToHashCode(),
			references.ToHashCode(),
			configuration.ToHashCode(),
			operation.ToHashCode());
	}

	/// <summary>
	/// Computes the invalidation caused by another sampled repository state.
	/// An operation transition also invalidates index and ref state.
	/// </summary>
	public RepositoryChangeKinds DifferenceFrom(RepositoryFingerprint previous)
	{
		ArgumentNullException.ThrowIfNull(previous);

		RepositoryChangeKinds kinds = RepositoryChangeKinds.None;
		if (Index != previous.Index)
		{
			kinds |= RepositoryChangeKinds.Index;
		}

		if (Refs != previous.Refs)
		{
			kinds |= RepositoryChangeKinds.Refs;
		}

		if (Config != previous.Config)
		{
			kinds |= RepositoryChangeKinds.Config;
		}

		if (Operation != previous.Operation)
		{
			// Starting or ending an operation also flags index and refs. For example, if only
			// Config differs the result is Config, but if only Operation differs the result is
			// Index|Refs|Operation.
			kinds |= RepositoryChangeKinds.Index |
				RepositoryChangeKinds.Refs |
				RepositoryChangeKinds.Operation;
		}

		return kinds;
	}

	private static void AddFile(ref HashCode hash, string path)
	{
		try
		{
			FileInfo file = new(path);
			if (file.Exists)
			{
				hash.Add(file.Length);
				hash.Add(file.LastWriteTimeUtc.Ticks);
				return;
			}
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			// An unreadable file is treated as absent.
		}

		// The -1 marker stands for a missing or unreadable file.
		hash.Add(-1L);
	}

	private static void AddWorktrees(ref HashCode hash, string directory)
	{
		if (!Directory.Exists(directory))
		{
			hash.Add(-1L);
			return;
		}

		try
		{
			// Sorting ordinally stops enumeration order from affecting the hash. Hashing each path
			// means adding or removing a worktree changes Refs.
			foreach (string child in Directory.EnumerateDirectories(directory).Order(StringComparer.Ordinal))
			{
				hash.Add(child, StringComparer.Ordinal);
				AddFile(ref hash, Path.Combine(child, "HEAD"));
			}
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			// Whatever was hashed before the failure is kept, and the -2 marker is added after it.
			hash.Add(-2L);
		}
	}

	private static void AddTree(ref HashCode hash, string directory)
	{
		if (!Directory.Exists(directory))
		{
			hash.Add(-1L);
			return;
		}

		try
		{
			IEnumerable<string> files = Directory
				.EnumerateFiles(directory, "*", SearchOption.AllDirectories)
				.Where(file => !file.EndsWith(".lock", StringComparison.OrdinalIgnoreCase))
				.Order(StringComparer.Ordinal);
			foreach (string file in files)
			{
				hash.Add(file, StringComparer.Ordinal);
				AddFile(ref hash, file);
			}
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			hash.Add(-2L);
		}
	}

	/// <summary>
	/// Entries in the git directory whose presence marks an in-progress merge, cherry-pick, revert,
	/// bisect, rebase or sequencer run.
	/// </summary>
	private static readonly string[] _operationEntries =
	[
		"MERGE_HEAD",
		"CHERRY_PICK_HEAD",
		"REVERT_HEAD",
		"BISECT_LOG",
		"rebase-merge",
		"rebase-apply",
		"sequencer"
	];
}
